# Stand-in for the product's initializeDB.bat: there is no database here, so it only says so.
echo "Database initialized"
