/*
 * Stand-in for user32.dll and dwmapi.dll off Windows, so the program and its tests run under Mono.
 * It is not Windows: no window manager work is done, and no real hotkey press or window move comes
 * from it. Directory.Build.targets builds it next to the program as libuser32.so and libdwmapi.so.
 *
 * ReleaseCapture answers TRUE, SendMessageW 0 and DwmSetWindowAttribute S_OK. RegisterHotKey keeps
 * the process's registered modifiers+key pairs and, as Windows does, refuses a pair already held.
 */
#define MAX_HOTKEYS 64

typedef struct { void *window; int id; unsigned modifiers, key; } hotkey;

static hotkey hotkeys[MAX_HOTKEYS];
static int hotkey_count;

int ReleaseCapture(void) { return 1; }

long SendMessageW(void *window, int message, long wparam, long lparam) { return 0; }

int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) { return 0; }

/* Frees every pair the window holds under that id. */
int UnregisterHotKey(void *window, int id)
{
    int found = 0;
    for (int i = hotkey_count - 1; i >= 0; i--)
        if (hotkeys[i].window == window && hotkeys[i].id == id) {
            hotkeys[i] = hotkeys[--hotkey_count];
            found = 1;
        }
    return found;
}

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key)
{
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].modifiers == modifiers && hotkeys[i].key == key)
            return 0;
    if (hotkey_count == MAX_HOTKEYS) return 0;
    hotkeys[hotkey_count++] = (hotkey){ window, id, modifiers, key };
    return 1;
}
