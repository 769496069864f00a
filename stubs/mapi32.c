/*
 * Sustituto de MAPI32, la puerta de Simple MAPI al cliente de correo, que en Windows es MAPI32.dll.
 * Exporta las tres funciones que llama eVisor.Tools.MAPI32.Mapi. No hay cliente de correo:
 * MAPISendMail escribe cada mensaje (destinatarios, asunto y texto) en un fichero nuevo
 * de la carpeta que indica la variable de entorno MAPI32_OUTBOX, o de la carpeta temporal.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef uint32_t ULONG;
typedef uintptr_t LHANDLE;

#define SUCCESS_SUCCESS 0
#define MAPI_E_FAILURE 2
#define MAPI_CC 2

typedef struct
{
    ULONG ulReserved;
    ULONG ulRecipClass;
    char *lpszName;
    char *lpszAddress;
    ULONG ulEIDSize;
    void *lpEntryID;
} MapiRecipDesc;

typedef struct
{
    ULONG ulReserved;
    char *lpszSubject;
    char *lpszNoteText;
    char *lpszMessageType;
    char *lpszDateReceived;
    char *lpszConversationID;
    ULONG flFlags;
    MapiRecipDesc *lpOriginator;
    ULONG nRecipCount;
    MapiRecipDesc *lpRecips;
    ULONG nFileCount;
    void *lpFiles;
} MapiMessage;

ULONG MAPILogon(uintptr_t ulUIParam, char *lpszProfileName, char *lpszPassword, ULONG flFlags, ULONG ulReserved, LHANDLE *lplhSession)
{
    *lplhSession = 1;
    return SUCCESS_SUCCESS;
}

ULONG MAPILogoff(LHANDLE lhSession, uintptr_t ulUIParam, ULONG flFlags, ULONG ulReserved)
{
    return SUCCESS_SUCCESS;
}

ULONG MAPISendMail(LHANDLE lhSession, uintptr_t ulUIParam, MapiMessage *lpMessage, ULONG flFlags, ULONG ulReserved)
{
    const char *carpeta = getenv("MAPI32_OUTBOX");
    char ruta[4096];
    if (carpeta == NULL || *carpeta == '\0')
    {
        carpeta = getenv("TMPDIR");
    }
    if (carpeta == NULL || *carpeta == '\0')
    {
        carpeta = "/tmp";
    }
    snprintf(ruta, sizeof ruta, "%s/mensaje-XXXXXX", carpeta);
    int descriptor = mkstemp(ruta);
    if (descriptor == -1)
    {
        return MAPI_E_FAILURE;
    }
    FILE *fichero = fdopen(descriptor, "w");
    for (ULONG i = 0; i < lpMessage->nRecipCount; i++)
    {
        MapiRecipDesc *destinatario = &lpMessage->lpRecips[i];
        fprintf(fichero, "%s: %s\n", destinatario->ulRecipClass == MAPI_CC ? "CC" : "Para",
                destinatario->lpszAddress != NULL ? destinatario->lpszAddress : destinatario->lpszName);
    }
    fprintf(fichero, "Asunto: %s\n\n%s\n", lpMessage->lpszSubject ? lpMessage->lpszSubject : "",
            lpMessage->lpszNoteText ? lpMessage->lpszNoteText : "");
    return fclose(fichero) == 0 ? SUCCESS_SUCCESS : MAPI_E_FAILURE;
}
