#!/usr/bin/env bash
# Builds APNs-Cert-Upload and runs its job against the stand-in server (stubs/apns_server.py).
cd "$(dirname "$0")/.."
dotnet build src/milaro/APNs-Cert-Upload -nologo -v q || exit 1
app=$PWD/src/milaro/APNs-Cert-Upload/bin/Debug/net10.0/APNs-Cert-Upload.dll
tmp=$(mktemp -d)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/apns_server.py "$port" "$tmp" 2> "$tmp/server.log" &
server=$!
trap 'kill $server; rm -rf "$tmp"' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do kill -0 $server || exit 1; sleep 0.2; done
export SSL_CERT_FILE=$tmp/server.pem
passed=0 failed=0

# Runs the program in a new working folder $tmp/$1 with the rest as its arguments: sets $out and $rc.
upload() {
    local dir=$tmp/$1
    shift
    mkdir "$dir"
    out=$(cd "$dir" && dotnet "$app" "$@" 2>&1)
    rc=$?
}

check() {
    if (cd "$tmp" && eval "$2"); then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; echo "$out"; fi
}

printf 'csr=MIIBtest&bundle=com.example.app&version=2' > "$tmp/csr.txt"
upload job "https://localhost:$port/" ../csr.txt response.txt 1.0
check "the job" '[ $rc = 0 ] && [[ $out == *"$(< job/response.txt)End" ]] &&
    [[ $(< job/response.txt) == *"Message:$(< job/apnscsr.message)" ]] &&
    [ "$(base64 -d job/apnscsr.message)" = "$(< csr.txt)" ]'

: > "$tmp/empty.txt"
upload empty "https://localhost:$port/" ../empty.txt response.txt 1.0
check "an empty message" '[ $rc = 0 ] && [ -s empty/response.txt ] && [ ! -e empty/apnscsr.message ]'

upload http-error "https://localhost:$port/other" ../csr.txt response.txt 1.0
check "an HTTP error" '[ $rc = 1 ] && [[ $out == *"Status Code : NotFound (404)"* ]]'

SSL_CERT_FILE= upload untrusted "https://localhost:$port/" ../csr.txt response.txt 1.0
check "an untrusted server" '[ $rc = 1 ] && [ ! -e untrusted/response.txt ]'

upload wrong-args "https://localhost:$port/" ../csr.txt response.txt
check "three arguments" '[ $rc = 1 ] && [ "$out" = "Wrong args" ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
