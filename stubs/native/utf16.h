/*
 * Not a stand-in itself: UTF-16 string helpers shared by the C stand-ins in this folder
 * (windows.c and cytaVioLicensing.c). Strings from the managed side (LPWStr, CharSet.Unicode)
 * arrive as UTF-16, whose code unit is 16 bits; wchar_t on Linux is 32 bits, so uint16_t is
 * used instead.
 */
#ifndef CYTAVIO_STUBS_NATIVE_UTF16_H
#define CYTAVIO_STUBS_NATIVE_UTF16_H

#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>

/* Converts a NUL-terminated UTF-16 string to a new UTF-8 string (free() it), NULL on no memory. */
static char *utf16_to_utf8(const uint16_t *s)
{
	size_t n = 0;
	while (s[n]) n++;
	char *out = malloc(n * 3 + 1);
	if (!out) return NULL;
	char *p = out;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
			i++;
		} else if (c >= 0xD800 && c < 0xE000) {
			c = 0xFFFD; /* unpaired surrogate */
		}
		if (c < 0x80) {
			*p++ = (char)c;
		} else if (c < 0x800) {
			*p++ = (char)(0xC0 | (c >> 6));
			*p++ = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			*p++ = (char)(0xE0 | (c >> 12));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		} else {
			*p++ = (char)(0xF0 | (c >> 18));
			*p++ = (char)(0x80 | ((c >> 12) & 0x3F));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*p = '\0';
	return out;
}

/* Like utf16_to_utf8, with every backslash turned into a slash (Windows paths). */
static char *utf16_path_to_utf8(const uint16_t *s)
{
	char *path = utf16_to_utf8(s);
	if (path) {
		for (char *p = path; *p; p++) {
			if (*p == '\\') *p = '/';
		}
	}
	return path;
}

/*
 * Converts a NUL-terminated UTF-8 string to UTF-16. Writes at most capacity code units, the
 * terminating NUL included, when out is not NULL (and capacity is not 0). Returns the number of
 * code units of the whole string, without the NUL, so a result >= capacity means it was cut.
 */
static size_t utf8_to_utf16(const char *s, uint16_t *out, size_t capacity)
{
	const unsigned char *p = (const unsigned char *)s;
	size_t n = 0;       /* code units of the whole string */
	size_t written = 0; /* code units written to out; stops growing at the first that does not fit */
	while (*p) {
		uint32_t c = *p++;
		int more = 0;
		if (c >= 0xF0 && c < 0xF8) { c &= 0x07; more = 3; }
		else if (c >= 0xE0 && c < 0xF0) { c &= 0x0F; more = 2; }
		else if (c >= 0xC0 && c < 0xE0) { c &= 0x1F; more = 1; }
		else if (c >= 0x80) { c = 0xFFFD; }
		for (; more > 0; more--) {
			if ((*p & 0xC0) != 0x80) { c = 0xFFFD; break; }
			c = (c << 6) | (*p++ & 0x3F);
		}
		if (c >= 0x110000 || (c >= 0xD800 && c < 0xE000)) c = 0xFFFD;
		size_t units = c >= 0x10000 ? 2 : 1;
		if (out && written == n && n + units < capacity) {
			if (units == 2) {
				out[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
				out[n + 1] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
			} else {
				out[n] = (uint16_t)c;
			}
			written += units;
		}
		n += units;
	}
	if (out && capacity > 0) out[written] = 0;
	return n;
}

#endif
