/* Stand-in for Windows' user32, for the DVR's and CN's windows: the functions that DVRShared calls.
   Built into libuser32.so beside FacebookClient.exe, where Mono finds it for DllImport("user32.dll").
   A window of a class is open while a file of that name is in the folder that the environment variable
   USER32_WINDOWS names; each message sent to it appends a readable line to that file. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_COPYDATA 0x004A
#define MAX_WINDOWS 16
#define MAX_CHATS 20

typedef struct
{
    uintptr_t dwData;
    uint32_t cbData;
    void *lpData;
} COPYDATASTRUCT;

/* DVRShared.CHATSTRUCT: inline UTF-16 strings and two 4-byte flags */
typedef struct
{
    uint16_t Name[128];
    uint16_t Message[512];
    uint16_t AvatarUrl[256];
    int32_t IsModerator;
    int32_t IsOwner;
} CHATSTRUCT;

typedef struct
{
    int32_t NumOfChats;
    int32_t Viewers;
    CHATSTRUCT Chats[MAX_CHATS];
} CHATCOPYSTRUCT;

static char windows[MAX_WINDOWS][1024];
static int windowCount;

/* UTF-16 of at most length units, to UTF-8 */
static char *utf8(const uint16_t *s, size_t length, char *out, size_t size)
{
    size_t n = 0;
    for (size_t i = 0; i < length && s[i] && n + 5 < size; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            out[n++] = (char)c;
        else
        {
            int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            out[n++] = (char)((0xF00 >> (extra + 1)) | (c >> (6 * extra)));
            while (extra--)
                out[n++] = (char)(0x80 | ((c >> (6 * extra)) & 0x3F));
        }
    }
    out[n] = 0;
    return out;
}

void *FindWindowW(const uint16_t *className, const uint16_t *windowName)
{
    char name[256], path[1024];
    const char *folder = getenv("USER32_WINDOWS");
    if (folder == NULL || className == NULL)
        return NULL;
    snprintf(path, sizeof path, "%s/%s", folder, utf8(className, SIZE_MAX, name, sizeof name));
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return NULL;
    fclose(file);
    for (int i = 0; i < windowCount; i++)
        if (strcmp(windows[i], path) == 0)
            return (void *)(intptr_t)(i + 1);
    if (windowCount == MAX_WINDOWS)
        return NULL;
    strcpy(windows[windowCount++], path);
    return (void *)(intptr_t)windowCount;
}

intptr_t SendMessageW(void *hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    intptr_t window = (intptr_t)hWnd;
    if (window < 1 || window > windowCount)
        return 0;
    FILE *file = fopen(windows[window - 1], "r+");
    if (file == NULL)
        return 0;
    fseek(file, 0, SEEK_END);
    if (msg == WM_COPYDATA)
    {
        const CHATCOPYSTRUCT *chats = ((const COPYDATASTRUCT *)lParam)->lpData;
        fprintf(file, "WM_COPYDATA %lu: %d chats, %d viewers\n", (unsigned long)wParam, chats->NumOfChats,
                chats->Viewers);
        for (int i = 0; i < chats->NumOfChats && i < MAX_CHATS; i++)
        {
            char name[512], message[2048];
            const CHATSTRUCT *chat = &chats->Chats[i];
            fprintf(file, "%s: %s\n", utf8(chat->Name, 128, name, sizeof name),
                    utf8(chat->Message, 512, message, sizeof message));
        }
    }
    else
        fprintf(file, "message %u, wParam %lu, lParam %ld\n", msg, (unsigned long)wParam, (long)lParam);
    fclose(file);
    return 1;
}
