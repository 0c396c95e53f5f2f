/*
 * Stand-in for MAPI32.DLL, the Simple MAPI library of the mail program on Windows, which is not
 * here. It exports MAPISendMail only: instead of opening the mail program's new-message window it
 * writes the message it was handed (flags, recipients, subject, body, attachment paths) as text to
 * the file that the environment variable MAPI_OUTBOX names. Built as libMAPI32.DLL.so, the name
 * under which Mono finds MAPI32.DLL beside the assembly or on LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef uint32_t ULONG; /* 32 bits, as on Windows */

#define SUCCESS_SUCCESS 0
#define MAPI_E_FAILURE 2
#define MAPI_E_ATTACHMENT_NOT_FOUND 11

typedef struct {
    ULONG ulReserved;
    ULONG ulRecipClass;
    char *lpszName;
    char *lpszAddress;
    ULONG ulEIDSize;
    void *lpEntryID;
} MapiRecipDesc;

typedef struct {
    ULONG ulReserved;
    ULONG flFlags;
    ULONG nPosition;
    char *lpszPathName;
    char *lpszFileName;
    void *lpFileType;
} MapiFileDesc;

typedef struct {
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
    MapiFileDesc *lpFiles;
} MapiMessage;

ULONG MAPISendMail(uintptr_t lhSession, uintptr_t ulUIParam, MapiMessage *lpMessage, ULONG flFlags, ULONG ulReserved)
{
    const char *outbox = getenv("MAPI_OUTBOX");
    FILE *out;
    ULONG i;

    for (i = 0; i < lpMessage->nFileCount; i++)
        if (access(lpMessage->lpFiles[i].lpszPathName, R_OK) != 0)
            return MAPI_E_ATTACHMENT_NOT_FOUND;
    out = outbox ? fopen(outbox, "w") : NULL;
    if (!out)
        return MAPI_E_FAILURE;
    fprintf(out, "Flags: %u\n", flFlags);
    for (i = 0; i < lpMessage->nRecipCount; i++)
        fprintf(out, "To (%u): %s <%s>\n", lpMessage->lpRecips[i].ulRecipClass,
                lpMessage->lpRecips[i].lpszName, lpMessage->lpRecips[i].lpszAddress);
    fprintf(out, "Subject: %s\n", lpMessage->lpszSubject);
    for (i = 0; i < lpMessage->nFileCount; i++)
        fprintf(out, "Attachment: %s\n", lpMessage->lpFiles[i].lpszPathName);
    fprintf(out, "\n%s", lpMessage->lpszNoteText);
    fclose(out);
    return SUCCESS_SUCCESS;
}
