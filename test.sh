set -e
make
busybox httpd -f -p 127.0.0.1:8765 -h stubs/www &
trap "kill $!" EXIT
d=$(mktemp -d)
m="mono AliciaUnleashed.exe"
$m --set-host http://127.0.0.1:8765
$m --test-login alice secret | grep LoginID=alice
$m --test-login alice wrong | grep FAILED
$m --test-update $d | grep 'need 2'
$m --test-update $d | grep 'need 0'
