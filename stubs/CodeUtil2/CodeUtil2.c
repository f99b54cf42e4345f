/* Stand-in for CodeUtil2, the vendor's native device library for the readers and base stations,
 * which can't be had here: only the functions DirectConnect calls, with the signatures that
 * CodeUtil.NativeMethods declares. The attached devices are played by files in the folder named by
 * the environment variable CODEUTIL2_DIR (README.md, "Playing devices"); a device handle is
 * written as in the device list, in hex capitals without 0x. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*hw_change)(int status, char *device_list, int device_list_length);
typedef int (*receive_data)(intptr_t handle, int type, char *buffer, int buffer_size);
typedef int (*download_progress)(intptr_t handle, int status, int progress);

enum { CODE_FAILURE, CODE_SUCCESS };                   /* NativeMethods.retCode */
enum { ERR_NODEV = 9 };                                /* NativeMethods.internalErrorCodes */
enum { CodeData_Packet = 2 };                          /* CodeUtil.Code_DataType */
enum { Code_FileDownloadError = -1, Code_FileDownloading = 0, Code_FileComplete = 5 };

#define MAX_OPEN 64
static struct { intptr_t handle; receive_data callback; } opened[MAX_OPEN];
static int opened_count;
static hw_change hw_callback;
static int watching;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void device_file(char *path, size_t size, const char *name)
{
    const char *dir = getenv("CODEUTIL2_DIR");
    snprintf(path, size, "%s/%s", dir ? dir : ".", name);
}

static void handle_file(char *path, size_t size, intptr_t handle, const char *suffix)
{
    char name[64];
    snprintf(name, sizeof name, "%lX%s", (unsigned long)handle, suffix);
    device_file(path, size, name);
}

/* The whole file with a NUL after it, or NULL when it can't be read. */
static char *read_file(const char *path, long *length)
{
    FILE *file = fopen(path, "rb");
    char *text;
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    *length = ftell(file);
    rewind(file);
    text = malloc(*length + 1);
    *length = (long)fread(text, 1, *length, file);
    text[*length] = '\0';
    fclose(file);
    return text;
}

/* Reads a file and deletes it, so that each one is delivered once. */
static char *take_file(const char *path, long *length)
{
    char *text = read_file(path, length);
    if (text)
        remove(path);
    return text;
}

static int copy_file_to(const char *path, char *buffer, int buffer_size)
{
    long length;
    char *text = read_file(path, &length);
    if (!text)
        return ERR_NODEV;
    snprintf(buffer, buffer_size, "%s", text);
    free(text);
    return 0;
}

static void log_command(intptr_t handle, const char *command, int command_size)
{
    char path[4096];
    FILE *log;
    device_file(path, sizeof path, "commands.log");
    log = fopen(path, "a");
    if (!log)
        return;
    fprintf(log, "%lX %.*s\n", (unsigned long)handle, command_size, command);
    fclose(log);
}

/* One delivery through a callback. */
struct delivery
{
    char *text;
    long length;
    intptr_t handle;
    receive_data receive_callback;
};

static void *deliver(void *argument)
{
    struct delivery *delivery = argument;
    if (delivery->receive_callback)
    {
        delivery->receive_callback(delivery->handle, CodeData_Packet, delivery->text, (int)delivery->length);
    }
    else if (hw_callback)
    {
        char *xml = strchr(delivery->text, '\n');
        xml = xml ? xml + 1 : delivery->text + delivery->length;
        hw_callback(atoi(delivery->text), xml, (int)strlen(xml));
    }
    return NULL;
}

/* Each callback runs on a thread of its own that ends with it, so that the runtime it calls into
 * does not wait for the watching thread at exit. */
static void deliver_on_own_thread(char *text, long length, intptr_t handle, receive_data receive_callback)
{
    struct delivery delivery = { text, length, handle, receive_callback };
    pthread_t thread;
    if (pthread_create(&thread, NULL, deliver, &delivery) == 0)
        pthread_join(thread, NULL);
    free(text);
}

/* Delivers the event file through the hardware-change callback and each <handle>.data file to
 * that handle's receive callback, about twice a second. */
static void *watch(void *unused)
{
    char path[4096];
    long length;
    (void)unused;
    for (;;)
    {
        char *text;
        int count, i;
        intptr_t handles[MAX_OPEN];
        receive_data callbacks[MAX_OPEN];

        usleep(500000);
        device_file(path, sizeof path, "event");
        if ((text = take_file(path, &length)) != NULL)
            deliver_on_own_thread(text, length, 0, NULL);

        pthread_mutex_lock(&lock);
        count = opened_count;
        for (i = 0; i < count; i++)
        {
            handles[i] = opened[i].handle;
            callbacks[i] = opened[i].callback;
        }
        pthread_mutex_unlock(&lock);
        for (i = 0; i < count; i++)
        {
            handle_file(path, sizeof path, handles[i], ".data");
            if ((text = take_file(path, &length)) != NULL && callbacks[i])
                deliver_on_own_thread(text, length, handles[i], callbacks[i]);
            else
                free(text);
        }
    }
    return NULL;
}

int Code_Init2(hw_change handler)
{
    pthread_t thread;
    pthread_mutex_lock(&lock);
    hw_callback = handler;
    if (!watching && pthread_create(&thread, NULL, watch, NULL) == 0)
    {
        pthread_detach(thread);
        watching = 1;
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

int Code_GetDeviceList(char *buffer, int buffer_size)
{
    char path[4096];
    device_file(path, sizeof path, "devices.xml");
    if (copy_file_to(path, buffer, buffer_size) != 0)
        snprintf(buffer, buffer_size, "<CodeDevices></CodeDevices>");
    return 0;
}

int Code_OpenDevice(intptr_t handle, receive_data receive_callback, void *image_progress_callback)
{
    char path[4096], *list, *at;
    long length;
    int i, listed = 0;
    (void)image_progress_callback;

    device_file(path, sizeof path, "devices.xml");
    if ((list = read_file(path, &length)) == NULL)
        return ERR_NODEV;
    for (at = strstr(list, "<devHandle>"); at && !listed; at = strstr(at + 1, "<devHandle>"))
        listed = strtoul(at + strlen("<devHandle>"), NULL, 16) == (unsigned long)handle;
    free(list);
    if (!listed)
        return ERR_NODEV;

    pthread_mutex_lock(&lock);
    for (i = 0; i < opened_count && opened[i].handle != handle; i++)
        ;
    if (i < MAX_OPEN)
    {
        opened[i].handle = handle;
        opened[i].callback = receive_callback;
        if (i == opened_count)
            opened_count++;
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

int Code_SendCommand(intptr_t handle, const char *cmd, int cmdsize)
{
    log_command(handle, cmd, cmdsize);
    return 0;
}

int Code_SwitchHidKeyboardToHidVendor(intptr_t handle)
{
    log_command(handle, "SwitchHidKeyboardToHidVendor", (int)strlen("SwitchHidKeyboardToHidVendor"));
    return 0;
}

static int device_information(intptr_t handle, char *xml_string, int xml_string_length)
{
    char path[4096];
    handle_file(path, sizeof path, handle, ".xml");
    return copy_file_to(path, xml_string, xml_string_length);
}

int Code_GetReaderInfo(intptr_t handle, char *xml_string, int xml_string_length)
{
    return device_information(handle, xml_string, xml_string_length);
}

int Code_GetBaseStationInfo(intptr_t handle, char *xml_string, int xml_string_length)
{
    return device_information(handle, xml_string, xml_string_length);
}

int Code_GetReaderBtInfo(intptr_t handle, char *xml_string, int xml_string_length)
{
    return device_information(handle, xml_string, xml_string_length);
}

int Code_GetBtBatteryInfo(intptr_t handle, char *xml_string, int xml_string_length)
{
    return device_information(handle, xml_string, xml_string_length);
}

/* Logs the download with its file type, then copies the file into <handle>.download part by part,
 * reporting the percentage after each. */
int Code_DownloadFile(intptr_t handle, const char *file_name, int file_name_length, int file_type,
                      download_progress progress)
{
    char path[4096], part[1024];
    FILE *in, *out;
    long total, done = 0;
    size_t count;
    (void)file_name_length;

    snprintf(part, sizeof part, "DownloadFile %d", file_type);
    log_command(handle, part, (int)strlen(part));
    handle_file(path, sizeof path, handle, ".download");
    in = fopen(file_name, "rb");
    out = in ? fopen(path, "wb") : NULL;
    if (!out)
    {
        if (in)
            fclose(in);
        progress(handle, Code_FileDownloadError, 0);
        return CODE_FAILURE;
    }
    fseek(in, 0, SEEK_END);
    total = ftell(in);
    rewind(in);
    while ((count = fread(part, 1, sizeof part, in)) > 0)
    {
        fwrite(part, 1, count, out);
        done += (long)count;
        if (progress(handle, Code_FileDownloading, (int)(done * 100 / total)) != 0)
        {
            fclose(in);
            fclose(out);
            progress(handle, Code_FileDownloadError, (int)(done * 100 / total));
            return CODE_FAILURE;
        }
    }
    fclose(in);
    fclose(out);
    progress(handle, Code_FileComplete, 100);
    return CODE_SUCCESS;
}
