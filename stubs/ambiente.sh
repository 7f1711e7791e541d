#!/usr/bin/env bash
# Monta os substitutos do Windows e dos servidores da Microsoft e corre o comando dado:
# - chaves e certificados de usar e deitar fora, numa pasta temporária (nada disto é guardado);
# - uma autoridade de teste, de confiança só para o Mono deste comando (XDG_CONFIG_HOME temporário);
# - o substituto do instalador do .NET 4.8 (stubs/Ndp48), assinado por um certificado da
#   autoridade de teste cujo assunto tem O=Microsoft Corporation, servido como
#   go.microsoft.com/fwlink, e uma cópia assinada por um certificado revogado (revogado.exe);
# - o substituto dos servidores de descargas (stubs/Descargas), de pé enquanto o comando corre;
# - libwintrust.so (stubs/wintrust.c) e shutdown.exe (stubs/shutdown.exe);
# - o registo do Mono em MONO_REGISTRY_PATH (mantido se já vier definido), que sobrevive ao comando.
# Sem ecrã, o comando corre no Xvfb. Precisa do que `dotnet build tests/ArrancadorInstalador.Testes` compila.
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
temp=$(mktemp -d)
trap 'kill $proxy 2>/dev/null; rm -rf "$temp"' EXIT
cd "$temp"

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Autoridade de teste" -keyout ac.key -out ac.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=go.microsoft.com" -keyout servidor.key -out servidor.csr 2>/dev/null
printf 'subjectAltName=DNS:go.microsoft.com,DNS:download.microsoft.com\n' > extensoes
openssl x509 -req -days 2 -in servidor.csr -CA ac.pem -CAkey ac.key -CAcreateserial -extfile extensoes -out servidor.pem 2>/dev/null
openssl pkcs12 -export -in servidor.pem -inkey servidor.key -passout pass:teste \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out servidor.pfx
export XDG_CONFIG_HOME=$temp/config
cert-sync --quiet --user ac.pem

# Dois certificados de assinatura com O=Microsoft Corporation, emitidos pela autoridade de teste;
# o segundo é revogado na lista da autoridade (WINTRUST_CRL).
export PASTA_DESCARGAS=$temp/servido
mkdir -p "$PASTA_DESCARGAS/go.microsoft.com" lib
touch indice
printf '[ca]\ndefault_ca=ac\n[ac]\ndatabase=indice\ndefault_md=sha256\ndefault_crl_days=2\n' > ac.cnf
for nome in assinatura revogada; do
    openssl req -newkey rsa:2048 -nodes -subj "/CN=Substituto/O=Microsoft Corporation" -keyout $nome.key -out $nome.csr 2>/dev/null
    openssl x509 -req -days 2 -in $nome.csr -CA ac.pem -CAkey ac.key -CAcreateserial -out $nome.pem 2>/dev/null
done
openssl ca -config ac.cnf -keyfile ac.key -cert ac.pem -revoke revogada.pem >/dev/null 2>&1
openssl ca -config ac.cnf -keyfile ac.key -cert ac.pem -gencrl -out ac.crl 2>/dev/null
export WINTRUST_RAIZES=$temp/ac.pem WINTRUST_CRL=$temp/ac.crl
ndp48=$raiz/stubs/Ndp48/bin/Debug/net48/Ndp48.exe
osslsigncode sign -certs assinatura.pem -key assinatura.key -in "$ndp48" -out "$PASTA_DESCARGAS/go.microsoft.com/fwlink" >/dev/null
osslsigncode sign -certs revogada.pem -key revogada.key -in "$ndp48" -out "$PASTA_DESCARGAS/revogado.exe" >/dev/null
gcc -shared -fPIC -o lib/libwintrust.so "$raiz/stubs/wintrust.c"

mono "$raiz/stubs/Descargas/bin/Debug/net48/Descargas.exe" "$PASTA_DESCARGAS" servidor.pfx teste > porta &
proxy=$!
until [ -s porta ]; do kill -0 $proxy; sleep 0.2; done

export http_proxy=http://127.0.0.1:$(head -n 1 porta)
export LD_LIBRARY_PATH=$temp/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$raiz/stubs:$PATH
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-${TMPDIR:-/tmp}/arrancador-registo}
mkdir -p "$MONO_REGISTRY_PATH"
cd "$OLDPWD"
[ -n "$DISPLAY" ] || set -- xvfb-run -a "$@"
"$@"
