/* Stand-in for user32.dll's MapVirtualKey, which Mono on Linux lacks: map type 0 (virtual-key code to
   set-1 scan code) for the keys a user types; 0 for any other key or map type, as Windows answers. */
static const unsigned char letters[26] = {
    0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32,
    0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C };

int MapVirtualKey(unsigned int code, unsigned int mapType)
{
    if (mapType != 0) return 0;
    if (code >= 'A' && code <= 'Z') return letters[code - 'A'];
    if (code >= '1' && code <= '9') return 0x02 + (code - '1');
    if (code >= 0x70 && code <= 0x79) return 0x3B + (code - 0x70); /* F1..F10 */
    switch (code) {
    case '0': return 0x0B;
    case 0x7A: return 0x57; /* F11 */
    case 0x0D: return 0x1C; /* Enter */
    case 0x1B: return 0x01; /* Escape */
    case 0x08: return 0x0E; /* Backspace */
    case 0x09: return 0x0F; /* Tab */
    case 0x20: return 0x39; /* Space */
    case 0x10: return 0x2A; /* Shift */
    case 0x11: return 0x1D; /* Ctrl */
    case 0x12: return 0x38; /* Alt */
    case 0x25: return 0x4B; /* Left */
    case 0x26: return 0x48; /* Up */
    case 0x27: return 0x4D; /* Right */
    case 0x28: return 0x50; /* Down */
    }
    return 0;
}
