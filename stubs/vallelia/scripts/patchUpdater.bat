# Stand-in for the product's patchUpdater.bat BUNDLED PACK TYPE: prints the upgrade's steps, one a line,
# and puts the pack's conf/product.version in place of the installed one.
for step in djangoUpgradeStart upgradePreprocessorStart upgradePreprocessorEnd upgradeProcessorStart \
    upgradeProcessorEnd migrateStart migrateEnd handlePatchStart handlePatchEnd upgradePostProcessorStart \
    upgradePostProcessorEnd
do
    echo "$step"
done
unzip -p "$2" conf/product.version > "$(dirname "$0")/../conf/product.version"
