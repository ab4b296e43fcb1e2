/* Stand-in for winscard.dll, Windows' smart-card API, as there is no reader here: the readers are the
   lines of the file readers in the folder named by SMARTCARD_DIR, and a card is in the first of them
   while that folder holds card/. Windows' layout: uint is 32 bits. stubs.targets builds it as
   libwinscard.so beside PeldaLin.dll. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008u
#define SCARD_E_UNKNOWN_READER 0x80100009u
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002Eu
#define SCARD_STATE_EMPTY 16u
#define SCARD_STATE_PRESENT 32u

typedef struct {
    const char *szReader;
    void *pvUserData;
    uint32_t dwCurrentState, dwEventState, cbAtr;
    uint8_t rgbAtr[36];
} SCARD_READERSTATE;

/* The card's answer to reset: direct convention, no interface bytes, 4 historical bytes. */
static const uint8_t atr[] = { 0x3B, 0x04, 'P', 'E', 'L', 'D' };
static uint32_t contexts;

/* Puts the readers in all as a multi-string (a NUL after each name and one at the end) and gives its
   length, 0 when there is no reader. */
static uint32_t list_readers(char *all, size_t size)
{
    const char *dir = getenv("SMARTCARD_DIR");
    char path[4096], line[512];
    uint32_t length = 0;
    FILE *file;
    if (!dir)
        return 0;
    snprintf(path, sizeof path, "%s/readers", dir);
    if (!(file = fopen(path, "r")))
        return 0;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (*line && length + strlen(line) + 2 <= size) {
            strcpy(all + length, line);
            length += strlen(line) + 1;
        }
    }
    fclose(file);
    if (length)
        all[length++] = 0;
    return length;
}

static int card_in(void)
{
    char path[4096];
    struct stat st;
    snprintf(path, sizeof path, "%s/card", getenv("SMARTCARD_DIR"));
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

uint32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, uint32_t *context)
{
    *context = ++contexts;
    return 0;
}

uint32_t SCardReleaseContext(uint32_t context)
{
    return 0;
}

uint32_t SCardListReaders(uint32_t context, const char *groups, char *readers, uint32_t *length)
{
    char all[8192];
    uint32_t needed = list_readers(all, sizeof all);
    if (!needed)
        return SCARD_E_NO_READERS_AVAILABLE;
    if (readers && *length < needed)
        return SCARD_E_INSUFFICIENT_BUFFER;
    if (readers)
        memcpy(readers, all, needed);
    *length = needed;
    return 0;
}

/* Answers at once with the state now, whatever the timeout. */
uint32_t SCardGetStatusChange(uint32_t context, uint32_t timeout, SCARD_READERSTATE *states, int32_t count)
{
    char all[8192];
    uint32_t length = list_readers(all, sizeof all);
    for (int32_t i = 0; i < count; i++) {
        const char *name = all;
        while (name < all + length && *name && (!states[i].szReader || strcmp(name, states[i].szReader)))
            name += strlen(name) + 1;
        if (name >= all + length || !*name)
            return SCARD_E_UNKNOWN_READER;
        int present = name == all && card_in();
        states[i].dwEventState = present ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
        states[i].cbAtr = present ? sizeof atr : 0;
        memcpy(states[i].rgbAtr, atr, states[i].cbAtr);
    }
    return 0;
}
