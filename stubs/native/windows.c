/*
 * Stand-in for the Windows API that cytaVio.dll calls through P/Invoke (kernel32.dll,
 * advapi32.dll and iphlpapi.dll), built as one Linux library (libwindows.so) that
 * cytaVio.dll.config maps those DLL names to. Only the functions the project calls, with the
 * entry point names Mono looks up for their declarations:
 *   kernel32:  LoadLibraryW, FreeLibrary (Common/Win32/Windows.cs), OutputDebugString
 *              (Logging/Journals/OSDebugJournal.cs, ANSI), GetSystemFirmwareTable
 *              (Licensing/Internal/LicensingSystemInformationUtility.cs);
 *   advapi32:  RegOpenKeyExW, RegCloseKey, RegEnumKeyExW, RegEnumValueW, an empty registry
 *              (LicensingSystemInformationUtility.cs);
 *   iphlpapi:  GetAdaptersAddresses, this machine's interfaces (Common/Win32/Windows.cs,
 *              read by Common/Win32/NetworkAdapterEnumerator.cs).
 * Win32 errors of functions declared with SetLastError are reported through errno, which is
 * where Mono reads them on Linux.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <ifaddrs.h>
#include <linux/if_packet.h>
#include <net/if.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

#include "utf16.h"

#define EXPORT __attribute__((visibility("default")))

/* From "winerror.h". */
#define ERROR_SUCCESS 0u
#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_NOT_ENOUGH_MEMORY 8u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_BUFFER_OVERFLOW 111u
#define ERROR_MOD_NOT_FOUND 126u
#define ERROR_NO_DATA 232u
#define ERROR_NO_MORE_ITEMS 259u

/* ---- kernel32 ---------------------------------------------------------------------------- */

/* Loads the library at the path with dlopen; backslashes in the path become slashes. */
EXPORT void *LoadLibraryW(const uint16_t *lpLibFileName)
{
	if (!lpLibFileName) {
		errno = ERROR_INVALID_PARAMETER;
		return NULL;
	}
	char *path = utf16_path_to_utf8(lpLibFileName);
	if (!path) {
		errno = ERROR_NOT_ENOUGH_MEMORY;
		return NULL;
	}
	void *handle = dlopen(path, RTLD_NOW | RTLD_LOCAL);
	free(path);
	if (!handle) {
		errno = ERROR_MOD_NOT_FOUND;
	}
	return handle;
}

/* Unloads a library loaded by LoadLibraryW. Returns non-zero on success. */
EXPORT int FreeLibrary(void *hLibModule)
{
	if (!hLibModule || dlclose(hLibModule) != 0) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	return 1;
}

/* The OS debug output: the text goes to stderr, one record a line. */
EXPORT void OutputDebugString(const char *lpOutputString)
{
	if (!lpOutputString) return;
	size_t length = strlen(lpOutputString);
	fputs(lpOutputString, stderr);
	if (length == 0 || lpOutputString[length - 1] != '\n') fputc('\n', stderr);
	fflush(stderr);
}

/* Reads a whole file; returns its size, or -1 (with *data NULL) when it can't be read. */
static long read_file(const char *path, unsigned char **data)
{
	*data = NULL;
	FILE *f = fopen(path, "rb");
	if (!f) return -1;
	size_t capacity = 4096, size = 0;
	unsigned char *buffer = malloc(capacity);
	while (buffer) {
		size += fread(buffer + size, 1, capacity - size, f);
		if (size < capacity) break;
		unsigned char *bigger = realloc(buffer, capacity * 2);
		if (!bigger) { free(buffer); buffer = NULL; break; }
		buffer = bigger;
		capacity *= 2;
	}
	int failed = !buffer || ferror(f);
	fclose(f);
	if (failed) {
		free(buffer);
		return -1;
	}
	*data = buffer;
	return (long)size;
}

/*
 * Provider 'RSMB' gives the RawSMBIOSData structure of "winbase.h": Used20CallingMethod,
 * SMBIOSMajorVersion, SMBIOSMinorVersion, DmiRevision (one byte each), Length (4 bytes), then
 * Length bytes of SMBIOS structures, read from /sys/firmware/dmi/tables/DMI (the versions from
 * the smbios_entry_point beside it). Returns the size the data needs: the data is written only
 * when BufferSize is at least that. Returns 0 when the table can't be read or another provider
 * is asked for.
 */
EXPORT uint32_t GetSystemFirmwareTable(
	uint32_t FirmwareTableProviderSignature,
	uint32_t FirmwareTableID,
	void *pFirmwareTableBuffer,
	uint32_t BufferSize)
{
	(void)FirmwareTableID; /* RSMB has one table; its ID is not checked */
	if (FirmwareTableProviderSignature != (('R' << 24) | ('S' << 16) | ('M' << 8) | 'B')) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}

	unsigned char *table, *entryPoint;
	long tableSize = read_file("/sys/firmware/dmi/tables/DMI", &table);
	if (tableSize <= 0) {
		free(table);
		errno = ERROR_FILE_NOT_FOUND;
		return 0;
	}
	unsigned char header[8] = { 0 };
	long entryPointSize = read_file("/sys/firmware/dmi/tables/smbios_entry_point", &entryPoint);
	if (entryPointSize >= 0x0A && memcmp(entryPoint, "_SM3_", 5) == 0) {
		header[1] = entryPoint[0x07];
		header[2] = entryPoint[0x08];
		header[3] = entryPoint[0x09];
	} else if (entryPointSize >= 0x1F && memcmp(entryPoint, "_SM_", 4) == 0) {
		header[1] = entryPoint[0x06];
		header[2] = entryPoint[0x07];
		header[3] = entryPoint[0x1E];
	}
	free(entryPoint);
	uint32_t length = (uint32_t)tableSize;
	memcpy(header + 4, &length, 4);

	uint32_t needed = (uint32_t)sizeof header + length;
	if (pFirmwareTableBuffer && BufferSize >= needed) {
		memcpy(pFirmwareTableBuffer, header, sizeof header);
		memcpy((unsigned char *)pFirmwareTableBuffer + sizeof header, table, length);
	}
	free(table);
	return needed;
}

/* ---- advapi32: an empty registry --------------------------------------------------------- */

EXPORT int32_t RegOpenKeyExW(uintptr_t hKey, const uint16_t *lpSubKey, uint32_t ulOptions,
	uint32_t samDesired, uintptr_t *phkResult)
{
	(void)hKey; (void)lpSubKey; (void)ulOptions; (void)samDesired;
	if (phkResult) *phkResult = 0;
	return ERROR_FILE_NOT_FOUND;
}

EXPORT int32_t RegCloseKey(uintptr_t hKey)
{
	(void)hKey;
	return ERROR_SUCCESS;
}

EXPORT int32_t RegEnumKeyExW(uintptr_t hKey, uint32_t dwIndex, uint16_t *lpName,
	uint32_t *lpcchName, intptr_t lpReserved, intptr_t lpClass, intptr_t lpcchClass,
	intptr_t lpftLastWriteTime)
{
	(void)hKey; (void)dwIndex; (void)lpName; (void)lpcchName; (void)lpReserved;
	(void)lpClass; (void)lpcchClass; (void)lpftLastWriteTime;
	return ERROR_NO_MORE_ITEMS;
}

EXPORT int32_t RegEnumValueW(uintptr_t hKey, uint32_t dwIndex, uint16_t *lpValueName,
	uint32_t *lpcchValueName, intptr_t lpReserved, uint32_t *lpType, intptr_t lpData,
	uint32_t *lpcbData)
{
	(void)hKey; (void)dwIndex; (void)lpValueName; (void)lpcchValueName; (void)lpReserved;
	(void)lpType; (void)lpData; (void)lpcbData;
	return ERROR_NO_MORE_ITEMS;
}

/* ---- iphlpapi ---------------------------------------------------------------------------- */

/*
 * IP_ADAPTER_ADDRESSES of "iptypes.h" up to OperStatus, as Windows.IpAdapterAddresses in
 * Common/Win32/Windows.cs marshals it. The caller reaches each record through Next.
 */
typedef struct IpAdapterAddresses {
	uint32_t Length;
	uint32_t IfIndex;
	struct IpAdapterAddresses *Next;
	char *AdapterName;
	void *FirstUnicastAddress;
	void *FirstAnycastAddress;
	void *FirstMulticastAddress;
	void *FirstDnsServerAddress;
	uint16_t *DnsSuffix;
	uint16_t *Description;
	uint16_t *FriendlyName;
	uint8_t PhysicalAddress[8]; /* MAX_ADAPTER_ADDRESS_LENGTH */
	uint32_t PhysicalAddressLength;
	uint32_t Flags;
	uint32_t Mtu;
	uint32_t IfType;
	int32_t OperStatus;
} IpAdapterAddresses;

_Static_assert(sizeof(void *) != 8 || offsetof(IpAdapterAddresses, PhysicalAddress) == 80,
	"IP_ADAPTER_ADDRESSES layout");
_Static_assert(sizeof(void *) != 8 || offsetof(IpAdapterAddresses, OperStatus) == 104,
	"IP_ADAPTER_ADDRESSES layout");

/* IANA interface types ("ipifcons.h") and IF_OPER_STATUS ("ifdef.h"). */
#define IF_TYPE_OTHER 1u
#define IF_TYPE_ETHERNET_CSMACD 6u
#define IF_TYPE_SOFTWARE_LOOPBACK 24u
#define IF_TYPE_IEEE80211 71u
#define IF_OPER_STATUS_UP 1
#define IF_OPER_STATUS_DOWN 2

typedef struct Adapter {
	const char *name;
	unsigned int flags;
	unsigned char mac[8];
	unsigned int macLength;
} Adapter;

static int is_wireless(const char *name)
{
	char path[64 + IFNAMSIZ];
	snprintf(path, sizeof path, "/sys/class/net/%s/wireless", name);
	return access(path, F_OK) == 0;
}

static uint32_t mtu_of(const char *name)
{
	struct ifreq request;
	memset(&request, 0, sizeof request);
	strncpy(request.ifr_name, name, IFNAMSIZ - 1);
	int s = socket(AF_INET, SOCK_DGRAM, 0);
	if (s < 0) return 0;
	int ok = ioctl(s, SIOCGIFMTU, &request) == 0;
	close(s);
	return ok ? (uint32_t)request.ifr_mtu : 0;
}

/*
 * One record a network interface (getifaddrs): AdapterName, FriendlyName and Description are
 * the interface name, DnsSuffix is empty, the physical address is the one of its AF_PACKET
 * entry, and it is up when the interface is up and running. Interfaces with a MAC address are
 * Ethernet (Wi-Fi when /sys says wireless), "lo" is software loopback, others are "other".
 * Family and flags are not checked: every interface is listed. The strings are written into
 * the caller's buffer after the records.
 */
EXPORT uint32_t GetAdaptersAddresses(uint32_t Family, uint32_t Flags, void *Reserved,
	IpAdapterAddresses *AdapterAddresses, uint32_t *SizePointer)
{
	(void)Family; (void)Flags; (void)Reserved;
	if (!SizePointer) return ERROR_INVALID_PARAMETER;

	struct ifaddrs *all;
	if (getifaddrs(&all) != 0) return ERROR_NOT_ENOUGH_MEMORY;

	size_t count = 0;
	for (struct ifaddrs *a = all; a; a = a->ifa_next) count++;
	Adapter *adapters = calloc(count ? count : 1, sizeof *adapters);
	if (!adapters) {
		freeifaddrs(all);
		return ERROR_NOT_ENOUGH_MEMORY;
	}

	/* getifaddrs gives an entry per interface and address family: one adapter a name. */
	size_t adapterCount = 0;
	for (struct ifaddrs *a = all; a; a = a->ifa_next) {
		size_t i;
		for (i = 0; i < adapterCount && strcmp(adapters[i].name, a->ifa_name) != 0; i++) {}
		if (i == adapterCount) {
			adapters[adapterCount].name = a->ifa_name;
			adapters[adapterCount].flags = a->ifa_flags;
			adapterCount++;
		}
		if (a->ifa_addr && a->ifa_addr->sa_family == AF_PACKET) {
			const struct sockaddr_ll *link = (const struct sockaddr_ll *)a->ifa_addr;
			unsigned int length = link->sll_halen <= 8 ? link->sll_halen : 8;
			memcpy(adapters[i].mac, link->sll_addr, length);
			adapters[i].macLength = length;
		}
	}

	size_t needed = adapterCount * sizeof(IpAdapterAddresses);
	for (size_t i = 0; i < adapterCount; i++) {
		size_t units = utf8_to_utf16(adapters[i].name, NULL, 0) + 1;
		needed += strlen(adapters[i].name) + 1;   /* AdapterName */
		needed += (needed & 1) + 2 * 2 * units;   /* Description, FriendlyName */
		needed += 2;                              /* DnsSuffix */
	}

	uint32_t result;
	if (adapterCount == 0) {
		result = ERROR_NO_DATA;
	} else if (!AdapterAddresses || *SizePointer < needed) {
		*SizePointer = (uint32_t)needed;
		result = ERROR_BUFFER_OVERFLOW;
	} else {
		memset(AdapterAddresses, 0, needed);
		char *strings = (char *)(AdapterAddresses + adapterCount);
		for (size_t i = 0; i < adapterCount; i++) {
			const Adapter *adapter = &adapters[i];
			IpAdapterAddresses *record = &AdapterAddresses[i];
			size_t units = utf8_to_utf16(adapter->name, NULL, 0) + 1;

			record->Length = (uint32_t)sizeof *record;
			record->IfIndex = if_nametoindex(adapter->name);
			record->Next = i + 1 < adapterCount ? &AdapterAddresses[i + 1] : NULL;

			record->AdapterName = strings;
			strcpy(strings, adapter->name);
			strings += strlen(adapter->name) + 1;
			strings += (uintptr_t)strings & 1;
			record->Description = (uint16_t *)strings;
			utf8_to_utf16(adapter->name, record->Description, units);
			strings += 2 * units;
			record->FriendlyName = (uint16_t *)strings;
			utf8_to_utf16(adapter->name, record->FriendlyName, units);
			strings += 2 * units;
			record->DnsSuffix = (uint16_t *)strings; /* "" (zeroed) */
			strings += 2;

			int isLoopback = (adapter->flags & IFF_LOOPBACK) || strcmp(adapter->name, "lo") == 0;
			int hasMac = 0;
			for (unsigned int b = 0; b < adapter->macLength; b++) hasMac |= adapter->mac[b];
			if (isLoopback) {
				record->IfType = IF_TYPE_SOFTWARE_LOOPBACK;
			} else if (hasMac) {
				record->IfType = is_wireless(adapter->name) ? IF_TYPE_IEEE80211 : IF_TYPE_ETHERNET_CSMACD;
				memcpy(record->PhysicalAddress, adapter->mac, adapter->macLength);
				record->PhysicalAddressLength = adapter->macLength;
			} else {
				record->IfType = IF_TYPE_OTHER;
			}
			record->Mtu = mtu_of(adapter->name);
			record->OperStatus = (adapter->flags & IFF_UP) && (adapter->flags & IFF_RUNNING)
				? IF_OPER_STATUS_UP : IF_OPER_STATUS_DOWN;
		}
		result = ERROR_SUCCESS;
	}

	free(adapters);
	freeifaddrs(all);
	return result;
}
