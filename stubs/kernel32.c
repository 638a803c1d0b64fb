/*
 * Stand-in for kernel32's GetModuleHandleW, for running ShortcutFile under Mono. Mono resolves
 * "kernel32.dll" in its own process, so this is loaded with LD_PRELOAD. The program asks only for
 * its own module (a null name), which is the process itself.
 */
#include <dlfcn.h>
#include <stdint.h>

void *GetModuleHandleW(const uint16_t *name) {
	return name ? 0 : dlopen(0, RTLD_LAZY);
}
