/*
 * Stand-in for cytaVioLicensing.dll, the project's native licensing helper, built as a Linux
 * shared library under that same file name (LicenseManager loads it by that name, and
 * cytaVio.dll.config maps the DllImport name "cytaVioLicensing" to it). On Windows its three
 * functions are thin calls into Windows (ACLs, WMI); here each does the Linux equivalent. The
 * signatures are those declared in Licensing/Internal/WindowsFileSystemUtility.cs and
 * Licensing/Internal/LicensingSystemInformationUtility.cs: strings are UTF-16, each function
 * returns an HRESULT (0 on success) and reports what it did through the log callback it is
 * given.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#include "utf16.h"

#define EXPORT __attribute__((visibility("default")))

/* HRESULTs from "winerror.h". */
#define S_OK 0
#define E_POINTER ((int32_t)0x80004003)
#define E_FAIL ((int32_t)0x80004005)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define HRESULT_FROM_WIN32(e) ((int32_t)(0x80070000u | (uint32_t)(e)))
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_ALREADY_EXISTS 183

/* Log types the managed callback knows; the level is the logger's (3 = Log.Info). */
#define LOG_TYPE_ERROR 0
#define LOG_TYPE_WARNING 1
#define LOG_TYPE_DEBUG 2
#define LOG_LEVEL_INFO 3

typedef void (*EmitLogMessage)(int32_t type, int32_t level, const uint16_t *message);

static void emit(EmitLogMessage log, int type, const char *format, ...)
{
	if (!log) return;
	char text[1024];
	va_list args;
	va_start(args, format);
	vsnprintf(text, sizeof text, format, args);
	va_end(args);
	uint16_t message[1024];
	utf8_to_utf16(text, message, sizeof message / sizeof message[0]);
	log(type, LOG_LEVEL_INFO, message);
}

static int32_t hresult_from_errno(int error)
{
	switch (error) {
	case ENOENT: return HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND);
	case ENOTDIR: return HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND);
	case EACCES:
	case EPERM:
	case EROFS: return HRESULT_FROM_WIN32(ERROR_ACCESS_DENIED);
	case ENOMEM: return E_OUTOFMEMORY;
	default: return E_FAIL;
	}
}

/*
 * Creates the directory (not its parents) with read, write and search permission for everyone
 * (mode 0777 whatever the umask). *didDirectoryAlreadyExist is non-zero when it was already
 * there, whose permissions are then left as they are.
 */
EXPORT int32_t zslicCreateDirectoryWithEveryoneFullControllPermissions(
	EmitLogMessage emitLogMessageFunctionPtr,
	const uint16_t *directoryPath,
	uint32_t *didDirectoryAlreadyExist)
{
	if (!directoryPath || !didDirectoryAlreadyExist) return E_POINTER;
	char *path = utf16_path_to_utf8(directoryPath);
	if (!path) return E_OUTOFMEMORY;

	int32_t result = S_OK;
	struct stat status;
	if (mkdir(path, 0777) == 0) {
		*didDirectoryAlreadyExist = 0;
		if (chmod(path, 0777) != 0) {
			result = hresult_from_errno(errno);
			emit(emitLogMessageFunctionPtr, LOG_TYPE_ERROR,
				"Created directory \"%s\", but could not give everyone full control of it: %s",
				path, strerror(errno));
		} else {
			emit(emitLogMessageFunctionPtr, LOG_TYPE_DEBUG,
				"Created directory \"%s\" with full control for everyone (mode 0777).", path);
		}
	} else if (errno == EEXIST && stat(path, &status) == 0 && S_ISDIR(status.st_mode)) {
		*didDirectoryAlreadyExist = 1;
		emit(emitLogMessageFunctionPtr, LOG_TYPE_DEBUG,
			"Directory \"%s\" already exists (mode %04o).", path, (unsigned)(status.st_mode & 07777));
	} else {
		int error = errno;
		result = error == EEXIST ? HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS) : hresult_from_errno(error);
		emit(emitLogMessageFunctionPtr, LOG_TYPE_ERROR,
			"Could not create directory \"%s\": %s", path,
			error == EEXIST ? "a file of that name exists" : strerror(error));
	}
	free(path);
	return result;
}

/* Gives everyone read and write permission on the file or directory, and search on a directory. */
EXPORT int32_t zslicSetEveryoneFullControllPermissionsOnFileOrDirectory(
	EmitLogMessage emitLogMessageFunctionPtr,
	const uint16_t *fileOrDirectoryPath)
{
	if (!fileOrDirectoryPath) return E_POINTER;
	char *path = utf16_path_to_utf8(fileOrDirectoryPath);
	if (!path) return E_OUTOFMEMORY;

	int32_t result = S_OK;
	struct stat status;
	if (stat(path, &status) != 0) {
		result = hresult_from_errno(errno);
		emit(emitLogMessageFunctionPtr, LOG_TYPE_ERROR,
			"Could not find \"%s\": %s", path, strerror(errno));
	} else {
		mode_t everyone = S_ISDIR(status.st_mode) ? 0777 : 0666;
		mode_t mode = (status.st_mode & 07777) | everyone;
		if (chmod(path, mode) != 0) {
			result = hresult_from_errno(errno);
			emit(emitLogMessageFunctionPtr, LOG_TYPE_ERROR,
				"Could not give everyone full control of \"%s\": %s", path, strerror(errno));
		} else {
			emit(emitLogMessageFunctionPtr, LOG_TYPE_DEBUG,
				"Gave everyone full control of %s \"%s\" (mode %04o).",
				S_ISDIR(status.st_mode) ? "directory" : "file", path, (unsigned)mode);
		}
	}
	free(path);
	return result;
}

/*
 * Copies the first line of /sys/class/dmi/id/<name> into the UTF-16 buffer, or an empty
 * string when it can't be read.
 */
static void read_dmi(EmitLogMessage log, const char *what, const char *name, uint16_t *buffer,
	uint32_t bufferSize)
{
	char path[64], value[512] = "";
	snprintf(path, sizeof path, "/sys/class/dmi/id/%s", name);
	FILE *f = fopen(path, "r");
	if (f) {
		if (!fgets(value, sizeof value, f)) value[0] = '\0';
		fclose(f);
		value[strcspn(value, "\n")] = '\0';
		emit(log, LOG_TYPE_DEBUG, "%s from %s: \"%s\"", what, path, value);
	} else {
		emit(log, LOG_TYPE_WARNING, "%s unavailable (%s: %s); using empty string.",
			what, path, strerror(errno));
	}
	if (utf8_to_utf16(value, buffer, bufferSize) >= bufferSize) {
		emit(log, LOG_TYPE_WARNING, "%s cut to the buffer size of %u characters.", what,
			bufferSize);
	}
}

/*
 * Fills the seven buffers (sizes in characters) with what WMI's Win32_BIOS and Win32_BaseBoard
 * report on Windows, read from /sys/class/dmi/id/: BIOS Name and SMBIOSBIOSVersion from
 * bios_version, SerialNumber from product_serial, Manufacturer from bios_vendor, Version from
 * bios_release; base board Product from board_name and Manufacturer from board_vendor.
 */
EXPORT int32_t zslicQueryWmiUnitBiosAndBaseBoardInfo(
	EmitLogMessage emitLogMessageFunctionPtr,
	uint16_t *biosNameBuffer, uint32_t biosNameBufferSize,
	uint16_t *biosSerialNumberBuffer, uint32_t biosSerialNumberBufferSize,
	uint16_t *biosSmbiosBiosVersionBuffer, uint32_t biosSmbiosBiosVersionBufferSize,
	uint16_t *biosManufacturerBuffer, uint32_t biosManufacturerBufferSize,
	uint16_t *biosVersionBuffer, uint32_t biosVersionBufferSize,
	uint16_t *baseBoardProductBuffer, uint32_t baseBoardProductBufferSize,
	uint16_t *baseBoardManufacturerBuffer, uint32_t baseBoardManufacturerBufferSize)
{
	if (!biosNameBuffer || !biosSerialNumberBuffer || !biosSmbiosBiosVersionBuffer
		|| !biosManufacturerBuffer || !biosVersionBuffer || !baseBoardProductBuffer
		|| !baseBoardManufacturerBuffer) {
		return E_POINTER;
	}
	EmitLogMessage log = emitLogMessageFunctionPtr;
	read_dmi(log, "BIOS name", "bios_version", biosNameBuffer, biosNameBufferSize);
	read_dmi(log, "BIOS serial number", "product_serial", biosSerialNumberBuffer,
		biosSerialNumberBufferSize);
	read_dmi(log, "BIOS SMBIOS BIOS version", "bios_version", biosSmbiosBiosVersionBuffer,
		biosSmbiosBiosVersionBufferSize);
	read_dmi(log, "BIOS manufacturer", "bios_vendor", biosManufacturerBuffer,
		biosManufacturerBufferSize);
	read_dmi(log, "BIOS version", "bios_release", biosVersionBuffer, biosVersionBufferSize);
	read_dmi(log, "Base board product", "board_name", baseBoardProductBuffer,
		baseBoardProductBufferSize);
	read_dmi(log, "Base board manufacturer", "board_vendor", baseBoardManufacturerBuffer,
		baseBoardManufacturerBufferSize);
	return S_OK;
}
