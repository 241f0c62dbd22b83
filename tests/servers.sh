#!/bin/bash
# The tests' servers: makes a root CA, a sub CA, a user certificate and OCSP responder certificates with openssl,
# then starts slapd (LDAP), two openssl ocsp responders (all good; all revoked) and python's http.server on loopback.
# Usage: servers.sh DIR LDAPPORT OCSPPORT REVOKEDPORT HTTPPORT
set -e
cd "$1"
# cert NAME KEY ISSUER SERIAL SUBJECT EXTENSION...
cert() {
    printf '%s\n' "${@:6}" subjectKeyIdentifier=hash authorityKeyIdentifier=keyid > $1.ext
    openssl req -new -key $2.key -subj "$5" -out $1.csr
    openssl x509 -req -in $1.csr -CA $3.pem -CAkey $3.key -set_serial $4 -days 30 -extfile $1.ext -out $1.pem
    openssl x509 -in $1.pem -outform der -out $1.cer
}
for key in root sub user resp; do openssl genrsa -out $key.key 2048 2>/dev/null; done
openssl req -x509 -key root.key -subj "/CN=Test Root CA" -days 30 -out root.pem
openssl x509 -in root.pem -outform der -out root.cer
# serials new each run: Mono's stores take certificates with the same issuer and serial for one
s=$(printf '%X' $((RANDOM % 0xF000 + 0x1000)))
cert sub sub root 0x${s}10 "/CN=Test Sub CA" basicConstraints=critical,CA:true keyUsage=keyCertSign,cRLSign
cert user user sub 0x${s}11 "/CN=Test User/O=Meier & Sohn" basicConstraints=CA:false
cert respsub resp sub 0x${s}12 "/CN=Test OCSP Sub" extendedKeyUsage=OCSPSigning
cert resproot resp root 0x${s}13 "/CN=Test OCSP Root" extendedKeyUsage=OCSPSigning
cat root.pem sub.pem > cas.pem
printf 'V\t301231235959Z\t\t%s\tunknown\t%s\n' ${s}10 "/CN=Test Sub CA" ${s}11 "/CN=Test User" > good.txt
sed 's/^V\t301231235959Z\t/R\t301231235959Z\t260101000000Z/' good.txt > revoked.txt
for index in good:$3 revoked:$4; do
    openssl ocsp -port ${index#*:} -index ${index%:*}.txt -CA cas.pem -rsigner respsub.pem -rkey resp.key -rother resproot.pem > ${index%:*}.log 2>&1 &
    echo $! > ${index%:*}.pid
done

mkdir ldap
cat > slapd.conf <<EOF
include /etc/ldap/schema/core.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $PWD/slapd.pid
database mdb
suffix "c=DE"
directory $PWD/ldap
EOF
cat > data.ldif <<EOF
dn: c=DE
objectClass: country
c: DE

dn: o=Deutsche Telekom AG,c=DE
objectClass: organization
o: Deutsche Telekom AG

dn: ou=Test Sub CA,o=Deutsche Telekom AG,c=DE
objectClass: organizationalUnit
objectClass: pkiCA
ou: Test Sub CA
cACertificate;binary:: $(base64 -w0 sub.cer)

dn: cn=Test User,o=Deutsche Telekom AG,c=DE
objectClass: person
objectClass: pkiUser
cn: Test User
sn: User
userCertificate;binary:: $(base64 -w0 user.cer)

dn: cn=No Certificate,o=Deutsche Telekom AG,c=DE
objectClass: person
cn: No Certificate
sn: Certificate
EOF
slapadd -q -f slapd.conf -l data.ldif
slapd -f slapd.conf -h ldap://127.0.0.1:$2/

echo '<html><body>Kein Zertifikat</body></html>' > page
python3 -m http.server $5 --bind 127.0.0.1 > http.log 2>&1 &
echo $! > http.pid
# a bare connection would hang the single-threaded OCSP responder: wait for its log line instead
until grep -q waiting good.log && grep -q waiting revoked.log; do sleep 0.2; done
until (exec 3<>/dev/tcp/127.0.0.1/$5) 2>/dev/null; do sleep 0.2; done
