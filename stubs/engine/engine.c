/* Stand-in for the automation engine's native libraries (LuaApi.dll, BotScript.dll), which are
 * not in this repository. Built as libLuaApi.so and libBotScript.so so that Mono finds them
 * beside the plugins. It holds no string table, is never stopped and refuses script calls. */
#include <stddef.h>

const char *GetString(const char *path) { (void)path; return ""; }

const char *GetRuntimeInfo(const char *key) { (void)key; return ""; }

int ExecuteStatement(const char *statement) { (void)statement; return -1; }

int IsStop(void) { return 0; }
