/* Stand-in for HiSecure8.dll, the card vendor's library, as there is no card here: it plays the card
   of the folder card/ in the folder named by SMARTCARD_DIR, in the first reader of its file readers.
   card/ holds cert.der (the signing certificate), key.pem (its private key), serial, pin, email and
   tries (PIN tries left, 5 when missing). Signs with OpenSSL's libcrypto. The error codes are those of
   src/Utilities.cs. stubs.targets builds it as libHiSecure8.so beside PeldaLin.dll. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/evp.h>
#include <openssl/pem.h>

#define NO_CARD 0xFFFFFFFFu
#define BASIC_ERRORS 3657433088u
#define BASIC_PIN_INCORRECT 3657433248u
#define BASIC_BUFFER_TOO_SMALL 3657433424u
#define CRYPTO_CANT_FIND_READER 3674214404u
#define CRYPTO_SIGN_ERROR 3674214407u
#define CKR_PIN_INVALID 161u
#define CKR_PIN_LEN_RANGE 162u
#define CKR_PIN_LOCKED 164u
#define PIN_TRIES 5

/* Puts the path of name in the folder named by SMARTCARD_DIR in path; 0 when there is no such folder. */
static int path_of(const char *name, char *path, size_t size)
{
    const char *dir = getenv("SMARTCARD_DIR");
    return dir && snprintf(path, size, "%s/%s", dir, name) > 0;
}

static FILE *open_file(const char *name, const char *mode)
{
    char path[4096];
    return path_of(name, path, sizeof path) ? fopen(path, mode) : NULL;
}

/* The file's bytes with a NUL after them (free them), or NULL when it is missing; text drops the
   line break at the end. */
static char *load(const char *name, long *length, int text)
{
    FILE *file = open_file(name, "rb");
    char *data;
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    *length = ftell(file);
    rewind(file);
    data = malloc(*length + 1);
    *length = fread(data, 1, *length, file);
    fclose(file);
    while (text && *length && (data[*length - 1] == '\n' || data[*length - 1] == '\r'))
        (*length)--;
    data[*length] = 0;
    return data;
}

/* The first reader's name (free it), or NULL when there is none. */
static char *first_reader(void)
{
    long length;
    char *readers = load("readers", &length, 1), *name;
    if (!readers)
        return NULL;
    name = readers + strspn(readers, "\r\n");
    name[strcspn(name, "\r\n")] = 0;
    memmove(readers, name, strlen(name) + 1);
    if (!*readers) {
        free(readers);
        return NULL;
    }
    return readers;
}

static int card_in(void)
{
    char *reader = first_reader(), path[4096];
    struct stat st;
    if (!reader)
        return 0;
    free(reader);
    return path_of("card", path, sizeof path) && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Gives the data in buffer, whose size comes in *size and the data's length goes out. */
static uint32_t give(const char *data, long length, uint8_t *buffer, int32_t *size)
{
    if (length > *size)
        return BASIC_BUFFER_TOO_SMALL;
    memcpy(buffer, data, length);
    *size = (int32_t)length;
    return 0;
}

/* Gives the card file's bytes, an empty one when it is missing. */
static uint32_t give_file(const char *name, int text, uint8_t *buffer, int32_t *size)
{
    long length = 0;
    char *data = load(name, &length, text);
    uint32_t result = give(data ? data : "", length, buffer, size);
    free(data);
    return result;
}

uint32_t GetReaderName(uint8_t *readname, int32_t *readnameLength)
{
    char *reader = first_reader();
    uint32_t result = reader ? give(reader, (long)strlen(reader), readname, readnameLength) : CRYPTO_CANT_FIND_READER;
    free(reader);
    return result;
}

uint32_t GetCardTokenSerial(uint8_t *tokenSerialNumber, int32_t *tokenSerialNumberLen)
{
    return card_in() ? give_file("card/serial", 1, tokenSerialNumber, tokenSerialNumberLen) : NO_CARD;
}

uint32_t GetICCardSignCertDER(uint8_t *cert, int32_t *certLength)
{
    return card_in() ? give_file("card/cert.der", 0, cert, certLength) : NO_CARD;
}

uint32_t GetICCardSignCertDERWithEmail(uint8_t *cert, int32_t *certLength, uint8_t *email, int32_t *emailLength)
{
    uint32_t result = GetICCardSignCertDER(cert, certLength);
    return result ? result : give_file("card/email", 1, email, emailLength);
}

/* Checks the PIN as the card does: the tries left are kept in card/tries, and the right PIN sets
   them back. */
uint32_t CheckPin(const char *pin, int64_t *deviceError)
{
    long length;
    char *tries_text, *right;
    int tries = PIN_TRIES, ok;
    FILE *file;
    if (!card_in())
        return NO_CARD;
    if (strlen(pin) != 6)
        return BASIC_ERRORS + CKR_PIN_LEN_RANGE;
    for (const char *c = pin; *c; c++)
        if (!isdigit((unsigned char)*c))
            return BASIC_ERRORS + CKR_PIN_INVALID;
    if ((tries_text = load("card/tries", &length, 1)))
        tries = atoi(tries_text);
    free(tries_text);
    if (tries <= 0)
        return BASIC_ERRORS + CKR_PIN_LOCKED;
    right = load("card/pin", &length, 1);
    ok = right && strcmp(right, pin) == 0;
    free(right);
    tries = ok ? PIN_TRIES : tries - 1;
    if ((file = open_file("card/tries", "w"))) {
        fprintf(file, "%d\n", tries);
        fclose(file);
    }
    if (ok)
        return 0;
    *deviceError = 0x63C0 + tries;
    return BASIC_PIN_INCORRECT;
}

/* Checks the PIN, then signs the data with card/key.pem: RSA PKCS#1 v1.5 over SHA-256. */
uint32_t SignData(const char *pin, const uint8_t *data, int32_t dataLength, uint8_t *signature,
                  int32_t *signatureLength, int64_t *deviceError)
{
    uint32_t result = CheckPin(pin, deviceError);
    FILE *file;
    EVP_PKEY *key;
    EVP_MD_CTX *context;
    size_t length = 0;
    if (result)
        return result;
    if (!(file = open_file("card/key.pem", "r")))
        return CRYPTO_SIGN_ERROR;
    key = PEM_read_PrivateKey(file, NULL, NULL, NULL);
    fclose(file);
    context = EVP_MD_CTX_new();
    result = CRYPTO_SIGN_ERROR;
    if (key && EVP_DigestSignInit(context, NULL, EVP_sha256(), NULL, key) == 1
        && EVP_DigestSign(context, NULL, &length, data, dataLength) == 1) {
        if (length > (size_t)*signatureLength)
            result = BASIC_BUFFER_TOO_SMALL;
        else if (EVP_DigestSign(context, signature, &length, data, dataLength) == 1) {
            *signatureLength = (int32_t)length;
            result = 0;
        }
    }
    EVP_MD_CTX_free(context);
    EVP_PKEY_free(key);
    return result;
}
