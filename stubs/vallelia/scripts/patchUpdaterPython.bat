# Stand-in for the product's patchUpdaterPython.bat BUNDLED PACK TYPE, the patch updater of an upgrade
# that brings a new python: the same steps as patchUpdater.bat.
exec sh "$(dirname "$0")/patchUpdater.bat" "$@"
