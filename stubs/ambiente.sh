#!/usr/bin/env bash
# Monta os substitutos do Windows e dos servidores da Microsoft e corre o comando dado:
# - chaves e certificados de usar e deitar fora, numa pasta temporária (nada disto é guardado);
# - uma autoridade de teste, de confiança só para o Mono deste comando (XDG_CONFIG_HOME temporário);
# - o substituto do instalador do .NET 4.8 (stubs/Ndp48), assinado por um certificado cujo
#   assunto tem O=Microsoft Corporation, servido como go.microsoft.com/fwlink;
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

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Substituto/O=Microsoft Corporation" -keyout assinatura.key -out assinatura.pem 2>/dev/null
export PASTA_DESCARGAS=$temp/servido
mkdir -p "$PASTA_DESCARGAS/go.microsoft.com" lib
osslsigncode sign -certs assinatura.pem -key assinatura.key -in "$raiz/stubs/Ndp48/bin/Debug/net48/Ndp48.exe" \
    -out "$PASTA_DESCARGAS/go.microsoft.com/fwlink" >/dev/null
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
