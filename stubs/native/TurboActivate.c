/*
 * Stand-in for TurboActivate.dll, LimeLM's native library, built as a Linux shared library
 * under that same file name. LicenseManager only loads it (LibraryHelper.LoadLibrary) and frees
 * it again; every TurboActivate call is answered by the managed stand-in in stubs/TurboActivate.
 * So this library is empty.
 */
typedef int cytavio_empty_translation_unit;
