#!/usr/bin/env bash
# Makes the EMIS IM1 test inputs at run time in DIR (nothing here is committed key material):
#   DIR/keys/PRACTICE/GUID.asc  a new test private key (passphrase protected), served by the key
#                               delivery stand-in
#   DIR/sftp/                   two batch files encrypted to that key: 1-5 (bulk, plain encryption)
#                               and 6-9 (incremental, signed and uncompressed)
#   DIR/env                     GUID= PASSPHRASE= PRACTICE= for the caller to source
# Usage: emis-testdata.sh DIR [PRACTICE] [header]   ("header": the 6-9 file lists its columns in
# another order than the table)
set -eu
dir=$1; practice=${2:-A12345}; order=${3:-}
guid=$(cat /proc/sys/kernel/random/uuid | tr a-z A-Z)
pass=$(head -c 12 /dev/urandom | base64 | tr -d '/+=')
export GNUPGHOME=$(mktemp -d /tmp/emis-gpg.XXXXXX)
mkdir -p "$dir/keys/$practice" "$dir/sftp" "$dir/csv"
g() { gpg --batch --yes --pinentry-mode loopback --passphrase "$pass" "$@" 2>/dev/null; }
g --quick-gen-key "EMIS IM1 test <im1-test@example.invalid>" rsa2048 sign,encr never
fpr=$(gpg --list-keys --with-colons 2>/dev/null | awk -F: '/^fpr/{print $10; exit}')
g --armor --export-secret-keys "$fpr" > "$dir/keys/$practice/$guid.asc"

# Bulk: one row split over two lines (a line break inside a quoted term) and "" fields.
printf '%s\r\n' '"CodeId","Term","ReadTermId","SnomedCTCode","EmisCodeCategoryDescription"' \
  '"101","Asthma","H33..","195967001","Diagnosis"' \
  '"102","Essential","G20..","59621000","Diagnosis"' \
  '"103","Type 2 diabetes ' 'mellitus","C10F.","44054006",""' \
  '"104","Blood pressure","246..","75367002","Observation"' > "$dir/csv/1-5_Coding_ClinicalCode_20240102030405.csv"
# Incremental: 102 changes, 105 is new.
if [ "$order" = header ]; then
  printf '%s\r\n' '"Term","CodeId","ReadTermId","SnomedCTCode","EmisCodeCategoryDescription"' \
    '"Essential hypertension","102","G20..","59621000","Diagnosis"' \
    '"Body weight","105","22A..","27113001","Observation"'
else
  printf '%s\r\n' '"CodeId","Term","ReadTermId","SnomedCTCode","EmisCodeCategoryDescription"' \
    '"102","Essential hypertension","G20..","59621000","Diagnosis"' \
    '"105","Body weight","22A..","27113001","Observation"'
fi > "$dir/csv/6-9_Coding_ClinicalCode_20240103030405.csv"

g --recipient "$fpr" --output "$dir/sftp/1-5_Coding_ClinicalCode_20240102030405.csv.gpg" --encrypt "$dir/csv/1-5_Coding_ClinicalCode_20240102030405.csv"
g --recipient "$fpr" --compress-level 0 --local-user "$fpr" --output "$dir/sftp/6-9_Coding_ClinicalCode_20240103030405.csv.gpg" --sign --encrypt "$dir/csv/6-9_Coding_ClinicalCode_20240103030405.csv"
gpgconf --kill gpg-agent; rm -rf "$GNUPGHOME"
printf 'GUID=%s\nPASSPHRASE=%s\nPRACTICE=%s\n' "$guid" "$pass" "$practice" > "$dir/env"
