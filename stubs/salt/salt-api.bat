# Stand-in for salt-api: says it started and runs until killed.
echo "salt-api started"
exec sleep infinity
