/*
 * Stand-in for the hidapi library (libhidapi.so, found by Mono for DllImport "hidapi.dll") together
 * with the USB HID controller it talks to (VID 0x2D28, PID 0x9920), which these machines lack.
 *
 * The device is plugged in while the file named by the environment variable HIDAPI_STUB_DEVICE
 * exists. That file holds key=value lines, re-read at each hid_open:
 *   product=Controller   product string in normal mode (update mode reports DEVICE)
 *   firmware=0.5.03      firmware version text, 6 characters
 *   sensor=1.1.0.0       gyroscope version, four byte values
 *   build=1234           gyroscope build number
 *   serial=...           serial number, up to 32 characters
 *   refuse=1             every acknowledgement of an image transfer carries state 0x00
 * Images the device takes are written beside that file: firmware.bin (main firmware, in update
 * mode) and sensor.bin (gyroscope image). Packets are checked with the CRC-8 of CRC8_16
 * (polynomial 0x07, initial value 0).
 *
 * hid_error gives the library's own text, which the caller reads and does not free.
 * Handles are small numbers, not addresses. A handle dies when the device is unplugged or
 * re-enumerates (jump to update mode, back to normal mode); calls on it then return -1.
 * Replies are 64-byte reports with byte 0 = 0x08 and byte 1 = the command answered; like a real
 * device's response time, a reply is readable no sooner than 20 ms after its command and 20 ms
 * after the previous reply was read.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <wchar.h>

#define VENDOR_ID 0x2D28
#define PRODUCT_ID 0x9920
#define REPORT 64
#define MAX_HANDLES 64
#define MAX_REPLIES 32
#define DELAY_US 20000

typedef struct
{
    unsigned char data[REPORT];
    long long command_time;
} reply_t;

typedef struct
{
    int started;
    unsigned char *image;
    unsigned long length;
    unsigned long received;
    long next;          /* next packet number or offset expected */
    long taken;         /* the one taken last, acknowledged again when resent */
} transfer_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int handles[MAX_HANDLES];      /* generation of each open handle, 0 when free */
static int generation = 1;
static int present;
static int update_mode;
static char product[64], firmware[7], serial[33];
static int sensor[4], build, refuse;
static reply_t replies[MAX_REPLIES];
static int reply_count;
static long long last_read;
static transfer_t gyro, main_fw;

static long long now_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000000 + ts.tv_nsec / 1000;
}

static unsigned char crc8(const unsigned char *data, int length)
{
    unsigned char crc = 0;
    for (int i = 0; i < length; i++)
    {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 0x80) ? (unsigned char)((crc << 1) ^ 0x07) : (unsigned char)(crc << 1);
    }
    return crc;
}

static const char *device_file(void)
{
    const char *path = getenv("HIDAPI_STUB_DEVICE");
    return (path && *path) ? path : NULL;
}

static void reset_transfer(transfer_t *t)
{
    free(t->image);
    memset(t, 0, sizeof *t);
}

/* The device goes away (unplug) or re-enumerates: every open handle dies. */
static void reenumerate(void)
{
    generation++;
    reply_count = 0;
    reset_transfer(&gyro);
    reset_transfer(&main_fw);
}

/* Checks the device file; an unplugged device starts again in normal mode. Call with lock held. */
static int plugged(void)
{
    static char seen[4096];
    const char *path = device_file();
    int now = path && access(path, F_OK) == 0;
    if (strcmp(path ? path : "", seen) != 0)
    {
        /* another device file: another device, which starts in normal mode */
        snprintf(seen, sizeof seen, "%s", path ? path : "");
        reenumerate();
        update_mode = present = 0;
    }
    if (present && !now)
    {
        reenumerate();
        update_mode = 0;
    }
    present = now;
    return now;
}

static void load_device(const char *path)
{
    char line[256];
    FILE *f = fopen(path, "r");
    product[0] = 0;
    memset(firmware, 0, sizeof firmware);
    memset(serial, 0, sizeof serial);
    memset(sensor, 0, sizeof sensor);
    build = refuse = 0;
    if (!f)
        return;
    while (fgets(line, sizeof line, f))
    {
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = 0;
        value[strcspn(value, "\r\n")] = 0;
        if (strcmp(line, "product") == 0)
            snprintf(product, sizeof product, "%s", value);
        else if (strcmp(line, "firmware") == 0)
            strncpy(firmware, value, 6);
        else if (strcmp(line, "serial") == 0)
            strncpy(serial, value, 32);
        else if (strcmp(line, "sensor") == 0)
            sscanf(value, "%d.%d.%d.%d", &sensor[0], &sensor[1], &sensor[2], &sensor[3]);
        else if (strcmp(line, "build") == 0)
            build = atoi(value);
        else if (strcmp(line, "refuse") == 0)
            refuse = atoi(value);
    }
    fclose(f);
}

/* The handle's slot when it is open and alive, else -1. Call with lock held. */
static int live_slot(void *device)
{
    long slot = (long)device - 1;
    if (slot < 0 || slot >= MAX_HANDLES || handles[slot] == 0)
        return -1;
    if (!plugged() || handles[slot] != generation)
        return -1;
    return (int)slot;
}

static unsigned char *queue_reply(unsigned char command)
{
    if (reply_count == MAX_REPLIES)
        return NULL;
    reply_t *r = &replies[reply_count++];
    memset(r->data, 0, REPORT);
    r->data[0] = 0x08;
    r->data[1] = command;
    r->command_time = now_us();
    return r->data;
}

static void acknowledge(unsigned char command, int state_byte, int state)
{
    unsigned char *r = queue_reply(command);
    if (r)
        r[state_byte] = refuse ? 0x00 : (unsigned char)state;
}

static void save_image(const char *name, const transfer_t *t)
{
    const char *path = device_file();
    const char *slash = strrchr(path, '/');
    char out[4096];
    snprintf(out, sizeof out, "%.*s%s", slash ? (int)(slash - path + 1) : 0, path, name);
    FILE *f = fopen(out, "wb");
    if (f)
    {
        fwrite(t->image, 1, t->length, f);
        fclose(f);
    }
}

static unsigned long big_endian(const unsigned char *p, int count)
{
    unsigned long value = 0;
    for (int i = 0; i < count; i++)
        value = (value << 8) | p[i];
    return value;
}

static void start_transfer(transfer_t *t, unsigned long length)
{
    reset_transfer(t);
    t->started = 1;
    t->length = length;
    t->image = calloc(length ? length : 1, 1);
    t->taken = -1;
}

/* Normal mode: queries, the jump to update mode and the gyroscope image. */
static void normal_command(const unsigned char *d, int length)
{
    unsigned char *r;
    switch (d[1])
    {
    case 0x91: /* GET_FLASH_SN_CMD, read */
        if (d[4] != 0x01)
            break;
        if ((r = queue_reply(0x91)))
        {
            r[3] = 0x20;
            memcpy(r + 5, serial, 26);
        }
        if ((r = queue_reply(0x91)))
        {
            r[3] = 12;
            memcpy(r + 5, serial + 26, 6);
        }
        break;
    case 0x89: /* GET_VER_CMD */
        if ((r = queue_reply(0x89)))
            memcpy(r + 5, firmware, 6);
        break;
    case 0x50: /* GET_VER_BNO */
        if ((r = queue_reply(0x50)))
        {
            for (int i = 0; i < 4; i++)
                r[5 + i] = (unsigned char)sensor[i];
            for (int i = 0; i < 4; i++)
                r[9 + i] = (unsigned char)((unsigned)build >> (24 - 8 * i));
        }
        break;
    case 0x76: /* IAPUPDATA_CMD: comes back in update mode */
        reenumerate();
        update_mode = 1;
        break;
    case 0x60: /* gyroscope image start: total length */
        start_transfer(&gyro, big_endian(d + 4, 4));
        acknowledge(0x60, 4, 0x01);
        break;
    case 0x61: /* gyroscope image data */
    {
        int count = d[3] - 8;
        long offset = (long)big_endian(d + 4, 3);
        if (!gyro.started || count < 0 || 7 + count >= length || crc8(d, 7 + count) != d[7 + count])
            break;
        if (offset == gyro.taken)
            acknowledge(0x61, 4, 0x01);
        else if (offset == gyro.next && (unsigned long)(offset + count) <= gyro.length)
        {
            memcpy(gyro.image + offset, d + 7, count);
            gyro.received += count;
            gyro.taken = offset;
            gyro.next = offset + count;
            acknowledge(0x61, 4, 0x01);
        }
        break;
    }
    case 0x62: /* gyroscope image end */
    {
        int complete = gyro.started && gyro.received == gyro.length;
        acknowledge(0x62, 4, complete ? 0x01 : 0x00);
        if (complete)
            save_image("sensor.bin", &gyro);
        break;
    }
    default: /* 0x88 stop and anything else: no reply */
        break;
    }
}

/* Update mode: the main firmware. Nothing before its start command is taken. */
static void update_command(const unsigned char *d, int length)
{
    switch (d[1])
    {
    case 0x86:
        start_transfer(&main_fw, 0);
        acknowledge(0x86, 3, 0x01);
        break;
    case 0x87:
        if (!main_fw.started)
            break;
        start_transfer(&main_fw, big_endian(d + 5, 4));
        acknowledge(0x87, 3, 0x01);
        break;
    case 0x88:
    {
        long number = (long)big_endian(d + 3, 2) & 0x7FFF;
        if (!main_fw.started || length < REPORT || crc8(d, 63) != d[63])
            break;
        if (number == main_fw.taken)
            acknowledge(0x88, 3, 0x01);
        else if (number == main_fw.next)
        {
            unsigned long count = main_fw.length - main_fw.received;
            if (count > 56)
                count = 56;
            memcpy(main_fw.image + main_fw.received, d + 5, count);
            main_fw.received += count;
            main_fw.taken = number;
            main_fw.next = number + 1;
            acknowledge(0x88, 3, 0x01);
        }
        break;
    }
    case 0x89:
        if (main_fw.started && main_fw.received == main_fw.length && crc8(d, 5) == d[5])
        {
            save_image("firmware.bin", &main_fw);
            reenumerate();
            update_mode = 0;
        }
        break;
    default:
        break;
    }
}

int hid_init(void)
{
    return 0;
}

int hid_exit(void)
{
    return 0;
}

void *hid_open(unsigned short vendor_id, unsigned short product_id, const wchar_t *serial_number)
{
    void *device = NULL;
    (void)serial_number;
    pthread_mutex_lock(&lock);
    if (vendor_id == VENDOR_ID && product_id == PRODUCT_ID && plugged())
    {
        load_device(device_file());
        for (int i = 0; i < MAX_HANDLES; i++)
        {
            if (handles[i] == 0)
            {
                handles[i] = generation;
                device = (void *)(long)(i + 1);
                break;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return device;
}

void hid_close(void *device)
{
    long slot = (long)device - 1;
    pthread_mutex_lock(&lock);
    if (slot >= 0 && slot < MAX_HANDLES)
        handles[slot] = 0;
    pthread_mutex_unlock(&lock);
}

int hid_write(void *device, const unsigned char *data, size_t length)
{
    unsigned char report[REPORT] = {0};
    int result = -1;
    memcpy(report, data, length < REPORT ? length : REPORT);
    pthread_mutex_lock(&lock);
    if (live_slot(device) >= 0)
    {
        if (update_mode)
            update_command(report, (int)length);
        else
            normal_command(report, (int)length);
        result = (int)length;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int hid_read_timeout(void *device, unsigned char *data, size_t length, long milliseconds)
{
    long long deadline = now_us() + milliseconds * 1000;
    for (;;)
    {
        pthread_mutex_lock(&lock);
        if (live_slot(device) < 0)
        {
            pthread_mutex_unlock(&lock);
            return -1;
        }
        if (reply_count > 0)
        {
            long long due = replies[0].command_time + DELAY_US;
            if (last_read + DELAY_US > due)
                due = last_read + DELAY_US;
            if (now_us() >= due)
            {
                size_t count = length < REPORT ? length : REPORT;
                memcpy(data, replies[0].data, count);
                memmove(replies, replies + 1, sizeof(reply_t) * --reply_count);
                last_read = now_us();
                pthread_mutex_unlock(&lock);
                return (int)count;
            }
        }
        pthread_mutex_unlock(&lock);
        if (now_us() >= deadline)
            return 0;
        usleep(500);
    }
}

int hid_get_product_string(void *device, wchar_t *string, size_t maxlen)
{
    int result = -1;
    pthread_mutex_lock(&lock);
    if (live_slot(device) >= 0 && maxlen > 0)
    {
        const char *name = update_mode ? "DEVICE" : product;
        size_t i = 0;
        for (; name[i] && i < maxlen - 1; i++)
            string[i] = (wchar_t)(unsigned char)name[i];
        string[i] = 0;
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

const wchar_t *hid_error(void *device)
{
    const wchar_t *text;
    pthread_mutex_lock(&lock);
    text = live_slot(device) >= 0 ? L"Success" : L"Device not open";
    pthread_mutex_unlock(&lock);
    return text;
}
