# Stand-in for the product's postUpgradeStart.bat BUNDLED PACK TYPE STATUS: appends the upgrade's status
# (0 completed, 1 refused, 2 failed) to <home>/logs/post_upgrade.log.
echo "$4" >> "$(dirname "$0")/../logs/post_upgrade.log"
