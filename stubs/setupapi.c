/*
 * Stand-in for Windows' setupapi.dll and the serial devices behind it, so that PortScanner runs on
 * Linux. Its devices are the lines of the file named by SETUPAPI_DEVICES, one a line: friendly
 * name, a TAB, bus-reported description; either may be empty. No variable or no such file:
 * SetupDiGetClassDevs fails. Build: gcc -shared -fPIC -o stubs/setupapi.dll.so stubs/setupapi.c
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; intptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint8_t fmtid[16]; uint32_t pid; } DEVPROPKEY;

enum { FRIENDLY, BUS };
/* Each value as null-terminated UTF-16LE and its byte count, 0 where the device has none. */
typedef struct { char *text[2]; uint32_t size[2]; } Device;
typedef struct { Device *devices; uint32_t count; } DeviceList;

static void store(iconv_t utf16, Device *device, int which, char *utf8)
{
	size_t in = strlen(utf8), out = 2 * in + 2;
	char *start = calloc(1, out), *end = start;
	iconv(utf16, &utf8, &in, &end, &out);
	device->text[which] = start;
	device->size[which] = end == start ? 0 : end - start + 2;
}

intptr_t SetupDiGetClassDevs(const void *classGuid, intptr_t enumerator, intptr_t hwndParent, uint32_t flags)
{
	const char *path = getenv("SETUPAPI_DEVICES");
	FILE *file = path ? fopen(path, "r") : NULL;
	if (!file) return -1;

	DeviceList *list = calloc(1, sizeof *list);
	iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
	char *line = NULL;
	size_t capacity = 0;
	while (getline(&line, &capacity, file) > 0)
	{
		line[strcspn(line, "\r\n")] = 0;
		char *tab = strchr(line, '\t');
		if (tab) *tab++ = 0;
		list->devices = realloc(list->devices, ++list->count * sizeof(Device));
		store(utf16, &list->devices[list->count - 1], FRIENDLY, line);
		store(utf16, &list->devices[list->count - 1], BUS, tab ? tab : "");
	}
	iconv_close(utf16);
	free(line);
	fclose(file);
	return (intptr_t)list;
}

int SetupDiEnumDeviceInfo(intptr_t devInfo, uint32_t index, SP_DEVINFO_DATA *data)
{
	if (index >= ((DeviceList *)devInfo)->count) return 0;
	data->DevInst = index;
	return 1;
}

/* Like SetupAPI: the byte count is always reported, and the copy fails on a null or short buffer. */
static int copy(intptr_t devInfo, const SP_DEVINFO_DATA *data, int which, uint8_t *buffer, uint32_t size, uint32_t *required)
{
	const Device *device = &((DeviceList *)devInfo)->devices[data->DevInst];
	*required = device->size[which];
	if (!*required || !buffer || size < *required) return 0;
	memcpy(buffer, device->text[which], *required);
	return 1;
}

int SetupDiGetDeviceRegistryProperty(intptr_t devInfo, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *regType, uint8_t *buffer, uint32_t size, uint32_t *required)
{
	if (property == 0xC) return copy(devInfo, data, FRIENDLY, buffer, size, required); // SPDRP_FRIENDLYNAME
	*required = 0;
	return 0;
}

int SetupDiGetDeviceProperty(intptr_t devInfo, SP_DEVINFO_DATA *data, const DEVPROPKEY *key, uint32_t *propType, uint8_t *buffer, uint32_t size, uint32_t *required, uint32_t flags)
{
	if (key->pid == 4) return copy(devInfo, data, BUS, buffer, size, required); // DEVPKEY_Device_BusReportedDeviceDesc
	*required = 0;
	return 0;
}

int SetupDiDestroyDeviceInfoList(intptr_t devInfo)
{
	DeviceList *list = (DeviceList *)devInfo;
	for (uint32_t i = 0; i < list->count; i++)
	{
		free(list->devices[i].text[FRIENDLY]);
		free(list->devices[i].text[BUS]);
	}
	free(list->devices);
	free(list);
	return 1;
}
