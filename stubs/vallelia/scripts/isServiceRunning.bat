# Stand-in for the product's isServiceRunning.bat NAME: the service NAME runs when <home>/NAME.running exists.
if [ -e "$(dirname "$0")/../$1.running" ]; then
    echo "$1 is running"
    exit 0
fi
echo "$1 is stopped"
exit 1
