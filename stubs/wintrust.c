/* Substituto de wintrust.dll do Windows, para o arrancador correr sob Mono (libwintrust.so).
   WinVerifyTrust não verifica cadeia nenhuma: devolve 0 quando o ficheiro é uma imagem PE com a
   tabela de certificados não vazia e TRUST_E_NOSIGNATURE nos outros casos. */
#include <stdint.h>
#include <stdio.h>

typedef struct
{
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

static uint32_t ler32(FILE *f, long posicao)
{
    unsigned char b[4];
    if (fseek(f, posicao, SEEK_SET) != 0 || fread(b, 1, 4, f) != 4) return 0;
    return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24;
}

int32_t WinVerifyTrust(void *hwnd, const void *acao, WINTRUST_DATA *dados)
{
    /* O caminho vem em UTF-16; o sistema de ficheiros quer UTF-8. */
    char caminho[4096];
    size_t n = 0;
    const uint16_t *c = dados->pFile->pcwszFilePath;
    for (; *c && n < sizeof caminho - 5; c++)
    {
        uint32_t u = *c;
        if (u >= 0xD800 && u < 0xDC00 && c[1] >= 0xDC00 && c[1] < 0xE000)
            u = 0x10000 + ((u - 0xD800) << 10) + (*++c - 0xDC00);
        if (u < 0x80) caminho[n++] = u;
        else
        {
            int resto = u < 0x800 ? 1 : u < 0x10000 ? 2 : 3;
            caminho[n++] = (0xFF00 >> (resto + 1) & 0xFF) | u >> (6 * resto);
            while (resto-- > 0) caminho[n++] = 0x80 | ((u >> (6 * resto)) & 0x3F);
        }
    }
    caminho[n] = 0;

    FILE *f = fopen(caminho, "rb");
    if (!f) return TRUST_E_NOSIGNATURE;
    int32_t resultado = TRUST_E_NOSIGNATURE;
    uint32_t pe = ler32(f, 0x3C);
    if ((ler32(f, 0) & 0xFFFF) == 0x5A4D && ler32(f, pe) == 0x4550)
    {
        /* Cabeçalho opcional a seguir aos 24 bytes do cabeçalho COFF; a entrada 4 dos diretórios
           de dados é a tabela de certificados (endereço, tamanho). */
        long opcional = pe + 24;
        long diretorios = opcional + ((ler32(f, opcional) & 0xFFFF) == 0x20B ? 112 : 96);
        if (ler32(f, diretorios + 4 * 8 + 4) != 0) resultado = 0;
    }
    fclose(f);
    return resultado;
}
