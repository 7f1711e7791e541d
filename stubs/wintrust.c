/* Substituto de wintrust.dll do Windows, para o arrancador correr sob Mono (libwintrust.so).
   WinVerifyTrust confere a assinatura Authenticode com o osslsigncode: a cadeia até às raízes de
   confiança de WINTRUST_RAIZES e, quando fdwRevocationChecks o pede, a revogação pela lista de
   WINTRUST_CRL. Devolve 0 quando passa e TRUST_E_FAIL nos outros casos. */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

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

#define TRUST_E_FAIL ((int32_t)0x800B010B)
#define WTD_REVOKE_WHOLECHAIN 1

extern char **environ;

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

    int revogacao = dados->fdwRevocationChecks == WTD_REVOKE_WHOLECHAIN;
    char *argumentos[] = { "osslsigncode", "verify", "-CAfile", getenv("WINTRUST_RAIZES"), "-in", caminho,
        revogacao ? "-CRLfile" : "-ignore-crl", revogacao ? getenv("WINTRUST_CRL") : NULL, NULL };
    /* O que o osslsigncode escreve não interessa, só o código de saída. */
    posix_spawn_file_actions_t saidas;
    posix_spawn_file_actions_init(&saidas);
    posix_spawn_file_actions_addopen(&saidas, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&saidas, 1, 2);
    pid_t filho;
    int estado;
    int erro = posix_spawnp(&filho, "osslsigncode", &saidas, NULL, argumentos, environ);
    posix_spawn_file_actions_destroy(&saidas);
    if (erro != 0 || waitpid(filho, &estado, 0) != filho) return TRUST_E_FAIL;
    return WIFEXITED(estado) && WEXITSTATUS(estado) == 0 ? 0 : TRUST_E_FAIL;
}
