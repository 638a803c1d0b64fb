/*
 * Stand-in for user32's keyboard hook calls, for running ShortcutFile under Mono.
 * SetWindowsHookExW hands out a non-zero handle and UnhookWindowsHookEx accepts it. No keyboard
 * reaches the hook here, so it never fires.
 */
#include <stdint.h>

static uintptr_t last_hook;

void *SetWindowsHookExW(int32_t id, void *procedure, void *module, uint32_t thread) {
	(void)id;
	(void)procedure;
	(void)module;
	(void)thread;
	return (void *)++last_hook;
}

int32_t UnhookWindowsHookEx(void *hook) {
	return hook != 0;
}
