/* Stand-in for Linux's udev and hidraw as HidSharp sees a USB HID device; these machines have no hidraw nodes.
 * Built as libudevhidraw.so beside LorraVia.exe, where HidSharp.dll.config sends HidSharp's libudev and libc calls.
 * It serves only the USB HID devices that a device stand-in has plugged in: a node /dev/hidraw<n> (a pseudo-terminal)
 * and beside it /dev/hidraw<n>.usb, lines of name=value with the device's USB identity (idVendor, idProduct,
 * manufacturer, product, serial, bcdDevice) and its report descriptor (descriptor=<hex bytes>). With none plugged in,
 * none are found. The .usb file's path is the device's syspath. On such a node the hidraw ioctls for the report
 * descriptor are answered; every other libc call goes on to libc. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <glob.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>
#include <linux/hidraw.h>

#define DEVICE_PATTERN "/dev/hidraw*.usb"
#define LINE_LENGTH (3 * HID_MAX_DESCRIPTOR_SIZE + 32)

struct udev_list_entry
{
    char *name;
    struct udev_list_entry *next;
};

struct udev_enumerate
{
    int matchesHidraw;
    struct udev_list_entry *first;
};

struct udev_device
{
    char *devnode;
    char *attributes; /* the file's lines, each ended by a 0, then an empty one */
};

struct udev_monitor
{
    int fds[2];
};

static int udevContext;

void *udev_new(void) { return &udevContext; }
void *udev_unref(void *udev) { (void)udev; return NULL; }

/* Nothing plugs in behind HidSharp's back: its monitor's fd never becomes readable */
struct udev_monitor *udev_monitor_new_from_netlink(void *udev, const char *name)
{
    struct udev_monitor *monitor = calloc(1, sizeof *monitor);
    (void)udev; (void)name;
    if (pipe(monitor->fds) != 0) { free(monitor); return NULL; }
    return monitor;
}
int udev_monitor_filter_add_match_subsystem_devtype(struct udev_monitor *monitor, const char *subsystem, const char *devtype) { (void)monitor; (void)subsystem; (void)devtype; return 0; }
int udev_monitor_enable_receiving(struct udev_monitor *monitor) { (void)monitor; return 0; }
int udev_monitor_get_fd(struct udev_monitor *monitor) { return monitor->fds[0]; }
void *udev_monitor_unref(struct udev_monitor *monitor)
{
    close(monitor->fds[0]);
    close(monitor->fds[1]);
    free(monitor);
    return NULL;
}

struct udev_enumerate *udev_enumerate_new(void *udev) { (void)udev; return calloc(1, sizeof(struct udev_enumerate)); }
int udev_enumerate_add_match_subsystem(struct udev_enumerate *enumerate, const char *subsystem)
{
    enumerate->matchesHidraw = strcmp(subsystem, "hidraw") == 0;
    return 0;
}

int udev_enumerate_scan_devices(struct udev_enumerate *enumerate)
{
    glob_t found;
    if (enumerate->matchesHidraw && glob(DEVICE_PATTERN, 0, NULL, &found) == 0)
    {
        for (size_t i = found.gl_pathc; i-- > 0; )
        {
            struct udev_list_entry *entry = malloc(sizeof *entry);
            entry->name = strdup(found.gl_pathv[i]);
            entry->next = enumerate->first;
            enumerate->first = entry;
        }
        globfree(&found);
    }
    return 0;
}

struct udev_list_entry *udev_enumerate_get_list_entry(struct udev_enumerate *enumerate) { return enumerate->first; }
struct udev_list_entry *udev_list_entry_get_next(struct udev_list_entry *entry) { return entry->next; }
const char *udev_list_entry_get_name(struct udev_list_entry *entry) { return entry->name; }

void *udev_enumerate_unref(struct udev_enumerate *enumerate)
{
    while (enumerate->first)
    {
        struct udev_list_entry *next = enumerate->first->next;
        free(enumerate->first->name);
        free(enumerate->first);
        enumerate->first = next;
    }
    free(enumerate);
    return NULL;
}

/* Reads a plugged-in device's .usb file; NULL when it is not (or no longer) plugged in */
struct udev_device *udev_device_new_from_syspath(void *udev, const char *syspath)
{
    size_t length = strlen(syspath);
    FILE *file;
    (void)udev;
    if (length < 4 || strcmp(syspath + length - 4, ".usb") != 0 || !(file = fopen(syspath, "r"))) return NULL;

    struct udev_device *device = calloc(1, sizeof *device);
    device->devnode = strndup(syspath, length - 4);
    device->attributes = calloc(1, 1);
    char line[LINE_LENGTH];
    for (size_t attributesLength = 0; fgets(line, sizeof line, file); )
    {
        line[strcspn(line, "\n")] = 0;
        device->attributes = realloc(device->attributes, attributesLength + strlen(line) + 2);
        strcpy(device->attributes + attributesLength, line);
        attributesLength += strlen(line) + 1;
        device->attributes[attributesLength] = 0;
    }
    fclose(file);
    return device;
}

void *udev_device_unref(struct udev_device *device)
{
    if (device)
    {
        free(device->devnode);
        free(device->attributes);
        free(device);
    }
    return NULL;
}

const char *udev_device_get_devnode(struct udev_device *device) { return device->devnode; }
int udev_device_get_is_initialized(struct udev_device *device) { (void)device; return 1; }

/* The plugged-in device is its own USB device, on no hub */
struct udev_device *udev_device_get_parent(struct udev_device *device) { (void)device; return NULL; }
struct udev_device *udev_device_get_parent_with_subsystem_devtype(struct udev_device *device, const char *subsystem, const char *devtype)
{
    (void)subsystem; (void)devtype;
    return device;
}

/* The value of a "name=value" line of the device's .usb file */
const char *udev_device_get_sysattr_value(struct udev_device *device, const char *sysattr)
{
    size_t nameLength = strlen(sysattr);
    for (const char *line = device->attributes; *line; line += strlen(line) + 1)
    {
        if (strncmp(line, sysattr, nameLength) == 0 && line[nameLength] == '=')
            return line + nameLength + 1;
    }
    return NULL;
}

/* The plugged-in device whose node is open on fd, or NULL */
static struct udev_device *deviceOpenOn(int fd)
{
    struct stat openFile, node;
    struct udev_device *device = NULL;
    glob_t found;
    if (fstat(fd, &openFile) != 0 || !S_ISCHR(openFile.st_mode) || glob(DEVICE_PATTERN, 0, NULL, &found) != 0) return NULL;
    for (size_t i = 0; i < found.gl_pathc && !device; i++)
    {
        device = udev_device_new_from_syspath(NULL, found.gl_pathv[i]);
        if (device && (stat(device->devnode, &node) != 0 || node.st_rdev != openFile.st_rdev))
            device = udev_device_unref(device);
    }
    globfree(&found);
    return device;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    struct udev_device *device;
    if ((request == HIDIOCGRDESCSIZE || request == HIDIOCGRDESC) && (device = deviceOpenOn(fd)))
    {
        struct hidraw_report_descriptor descriptor = { 0 };
        const char *hex = udev_device_get_sysattr_value(device, "descriptor");
        for (char *end; hex && descriptor.size < HID_MAX_DESCRIPTOR_SIZE; hex = end)
        {
            unsigned long value = strtoul(hex, &end, 16);
            if (end == hex) break;
            descriptor.value[descriptor.size++] = (unsigned char)value;
        }
        udev_device_unref(device);

        struct hidraw_report_descriptor *asked = arg;
        if (request == HIDIOCGRDESCSIZE)
            *(int *)arg = descriptor.size;
        else
            memcpy(asked->value, descriptor.value, asked->size < descriptor.size ? asked->size : descriptor.size);
        return 0;
    }

    if (!realIoctl)
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return realIoctl(fd, request, arg);
}
