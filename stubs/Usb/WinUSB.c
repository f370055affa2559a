/* Stand-in for WinUSB.dll and for the kernel32 calls of FileIO (CreateFile, CancelIo), built by the build as
 * libWinUSB.so: Mono finds it for "WinUSB.dll" by its name, and for kernel32's CreateFile and CancelIo through
 * the dllmap in SAHardwareControl.dll.config. Behind it sits one smart noise source (SNS) on the USB bus: it
 * answers the commands the WinUSB address classes send (SYST:PCATEMP?, SYST:MAXENTRY?, SYST:RD, SYST:RANGERD,
 * SYST:FULLWR, SYST:RANGEWR, SYST:ADMINSTAT, the power on/off bytes), every transfer completes at once, and its
 * EEPROM holds the source's ENR table. Errors are reported the Win32 way: FALSE, with the code in errno, which
 * Mono hands to Marshal.GetLastWin32Error. SimulatedSns_GetPowerOn lets the stand-ins look into the device. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SEM_TIMEOUT 121

#define BLOCK_SIZE 64
#define BLOCK_COUNT 32
#define EEPROM_SIZE (BLOCK_SIZE * BLOCK_COUNT)

/* The SNS's device interface path, as CreateFile gets it: \\?\usb#vid_0957&pid_1f18#<serial>#{WinUSB guid} */
static const char DEVICE_PATH_START[] = "\\\\?\\usb#vid_0957&pid_1f18#";
static const char DEVICE_PATH_END[] = "#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

static void *const FILE_HANDLE = (void *)(intptr_t)0x5E550001;
static void *const INTERFACE_HANDLE = (void *)(intptr_t)0x5E550002;
static void *const INVALID_HANDLE_VALUE = (void *)(intptr_t)-1;

static const char ENR_TABLE[] =
    "# Smart noise source ENR table\n"
    "# Frequency (Hz),ENR (dB)\n"
    "10000000,15.21\n"
    "100000000,15.17\n"
    "1000000000,15.06\n"
    "2000000000,14.98\n"
    "4000000000,14.85\n"
    "6000000000,14.77\n"
    "8000000000,14.71\n"
    "10000000000,14.62\n"
    "12000000000,14.55\n"
    "14000000000,14.49\n"
    "18000000000,14.32\n";

static unsigned char eeprom[EEPROM_SIZE];
static int eeprom_loaded;
static int eeprom_unlocked;
static int power_on;
static double temperature = 296.8;

/* Bytes the host sends next that are EEPROM data, for SYST:FULLWR / SYST:RANGEWR (which answers them). */
static int write_first_block;
static int write_bytes_expected;
static int write_answered;

/* The device's answers, queued for the read pipe; a packet of length 0 is a zero length packet. */
#define QUEUE_LENGTH 4
static struct packet
{
    int length;
    int position;
    unsigned char data[EEPROM_SIZE];
} queue[QUEUE_LENGTH];
static int queue_head;
static int queue_count;

static void load_eeprom(void)
{
    if (!eeprom_loaded)
    {
        memset(eeprom, 0xFF, sizeof eeprom);
        memcpy(eeprom, ENR_TABLE, sizeof ENR_TABLE);
        eeprom_loaded = 1;
    }
}

static struct packet *answer(void)
{
    struct packet *p = &queue[(queue_head + queue_count) % QUEUE_LENGTH];
    if (queue_count < QUEUE_LENGTH)
    {
        queue_count++;
    }
    p->length = 0;
    p->position = 0;
    return p;
}

static void answer_text(const char *text)
{
    struct packet *p = answer();
    p->length = (int)strlen(text);
    memcpy(p->data, text, p->length);
}

static void answer_blocks(int first, int last)
{
    struct packet *p = answer();
    for (int block = first; block <= last && p->length < EEPROM_SIZE; block++)
    {
        for (int i = 0; i < BLOCK_SIZE; i++)
        {
            int address = block * BLOCK_SIZE + i;
            p->data[p->length++] = address >= 0 && address < EEPROM_SIZE ? eeprom[address] : 0xFF;
        }
    }
}

static void write_eeprom(const unsigned char *data, int length)
{
    for (int i = 0; i < length && eeprom_unlocked; i++)
    {
        int address = write_first_block * BLOCK_SIZE + i;
        if (address >= 0 && address < EEPROM_SIZE)
        {
            eeprom[address] = data[i];
        }
    }
}

static void command(const unsigned char *data, int length)
{
    char text[64];
    int first, last;

    if (length == 2 && data[0] == 0x00)
    {
        power_on = data[1] != 0;
        answer_text("OK");
        return;
    }

    snprintf(text, sizeof text, "%.*s", length, (const char *)data);
    if (strcmp(text, "SYST:PCATEMP?") == 0)
    {
        snprintf(text, sizeof text, "%.2f", temperature);
        answer_text(text);
    }
    else if (strcmp(text, "SYST:MAXENTRY?") == 0)
    {
        snprintf(text, sizeof text, "%X", BLOCK_COUNT);
        answer_text(text);
    }
    else if (sscanf(text, "SYST:RANGERD %X,%X?", &first, &last) == 2)
    {
        answer_blocks(first, last);
        answer();
    }
    else if (sscanf(text, "SYST:RD %X?", &first) == 1)
    {
        answer_blocks(first, first);
    }
    else if (sscanf(text, "SYST:RANGEWR %X,%X", &first, &last) == 2)
    {
        write_first_block = first;
        write_bytes_expected = (last - first + 1) * BLOCK_SIZE;
        write_answered = 1;
        answer_text("OK");
    }
    else if (sscanf(text, "SYST:FULLWR %X", &first) == 1)
    {
        write_first_block = first;
        write_bytes_expected = BLOCK_SIZE;
        write_answered = 0;
        answer_text("OK");
    }
    else if (sscanf(text, "SYST:ADMINSTAT %d", &first) == 1)
    {
        eeprom_unlocked = first == 1;
        answer_text("OK");
    }
}

/* kernel32 */

void *CreateFileA(const char *fileName, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                  uint32_t flags, void *templateFile)
{
    size_t length = strlen(fileName);
    size_t start = sizeof DEVICE_PATH_START - 1, end = sizeof DEVICE_PATH_END - 1;

    if (length > start + end && strncasecmp(fileName, DEVICE_PATH_START, start) == 0 &&
        strcasecmp(fileName + length - end, DEVICE_PATH_END) == 0)
    {
        load_eeprom();
        return FILE_HANDLE;
    }
    errno = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE_VALUE;
}

int CancelIo(void *file)
{
    return 1;
}

/* WinUSB */

int WinUsb_Initialize(void *file, void **interfaceHandle)
{
    if (file != FILE_HANDLE)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    *interfaceHandle = INTERFACE_HANDLE;
    return 1;
}

int WinUsb_Free(void *interfaceHandle)
{
    return 1;
}

int WinUsb_WritePipe(void *interfaceHandle, uint8_t pipeId, const unsigned char *buffer, uint32_t length,
                     uint32_t *transferred, void *overlapped)
{
    *transferred = 0;
    if (interfaceHandle != INTERFACE_HANDLE)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (pipeId & 0x80)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }

    if (length == 0)
    {
        /* zero length packet */
    }
    else if (write_bytes_expected > 0)
    {
        write_eeprom(buffer, (int)length < write_bytes_expected ? (int)length : write_bytes_expected);
        if (write_answered)
        {
            answer_text("OK");
        }
        write_bytes_expected = 0;
    }
    else
    {
        command(buffer, (int)length);
    }
    *transferred = length;
    return 1;
}

int WinUsb_ReadPipe(void *interfaceHandle, uint8_t pipeId, unsigned char *buffer, uint32_t length,
                    uint32_t *transferred, void *overlapped)
{
    *transferred = 0;
    if (interfaceHandle != INTERFACE_HANDLE)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!(pipeId & 0x80))
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (queue_count == 0)
    {
        errno = ERROR_SEM_TIMEOUT;
        return 0;
    }

    struct packet *p = &queue[queue_head];
    int count = p->length - p->position;
    if (count > (int)length)
    {
        count = (int)length;
    }
    memcpy(buffer, p->data + p->position, count);
    p->position += count;
    if (p->position == p->length)
    {
        queue_head = (queue_head + 1) % QUEUE_LENGTH;
        queue_count--;
    }
    *transferred = (uint32_t)count;
    return 1;
}

int WinUsb_GetOverlappedResult(void *interfaceHandle, void *overlapped, uint32_t *transferred, int wait)
{
    /* Transfers complete at once: nothing is ever pending. */
    *transferred = 0;
    return 1;
}

int WinUsb_FlushPipe(void *interfaceHandle, uint8_t pipeId)
{
    if (pipeId & 0x80)
    {
        queue_count = 0;
    }
    return 1;
}

/* For the stand-ins: the device's power state. */

int SimulatedSns_GetPowerOn(void)
{
    return power_on;
}
