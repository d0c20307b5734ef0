# Stand-in for an upgrade pack's preUpgradeStart.bat BUNDLED PACK TYPE: the pack must be where it was given.
[ -e "$2" ] && exit 0
echo "Upgrade pack not found: $2"
exit 1
