# Stand-in for the product's patchUpdateCheck.bat BUNDLED PACK TYPE BATMODE: the pack's product version
# (its conf/product.version) must be newer than the installed one.
echo "Checking the upgrade pack: $*"
installed=$(sed -n 's/^VERSION=//p' "$(dirname "$0")/../conf/product.version")
offered=$(unzip -p "$2" conf/product.version | sed -n 's/^VERSION=//p')
newest=$(printf '%s\n%s\n' "$installed" "$offered" | sort -V | tail -n 1)
if [ "$offered" != "$installed" ] && [ "$newest" = "$offered" ]; then
    exit 0
fi
echo "Installed version $installed, pack version $offered: the pack is not newer"
exit 1
