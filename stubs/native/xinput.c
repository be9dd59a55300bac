/* Stand-in for the XInput library (xinput1_4): XInputGetState reads a pad state that the host or a test sets. */
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_DEVICE_NOT_CONNECTED 1167

typedef struct {
    unsigned short wButtons;
    unsigned char bLeftTrigger;
    unsigned char bRightTrigger;
    short sThumbLX;
    short sThumbLY;
    short sThumbRX;
    short sThumbRY;
} XINPUT_GAMEPAD;

typedef struct {
    unsigned int dwPacketNumber;
    XINPUT_GAMEPAD Gamepad;
} XINPUT_STATE;

static int connected[4];
static XINPUT_STATE pads[4];

int XInputGetState(int dwUserIndex, XINPUT_STATE *pState)
{
    if (dwUserIndex < 0 || dwUserIndex > 3 || !connected[dwUserIndex])
        return ERROR_DEVICE_NOT_CONNECTED;
    *pState = pads[dwUserIndex];
    return ERROR_SUCCESS;
}

/* Host hook: plugs (connected != 0) or unplugs the pad at userIndex and sets what it reports. */
void HostSetPadState(int userIndex, int isConnected, unsigned short buttons,
    unsigned char leftTrigger, unsigned char rightTrigger,
    short thumbLX, short thumbLY, short thumbRX, short thumbRY)
{
    if (userIndex < 0 || userIndex > 3)
        return;
    XINPUT_GAMEPAD pad = { buttons, leftTrigger, rightTrigger, thumbLX, thumbLY, thumbRX, thumbRY };
    if (memcmp(&pad, &pads[userIndex].Gamepad, sizeof pad) != 0)
        pads[userIndex].dwPacketNumber++;
    pads[userIndex].Gamepad = pad;
    connected[userIndex] = isConnected;
}
