/*
 * Stand-in for the vision library's native DLL fvalg_oss_mt.x64.3.1.0.dll, export #10001
 * (fnDM_set_process_info). It records the save flag and folder in the detector handle's block,
 * where the managed replacement reads them: an int flag, then a zero-terminated folder path.
 */
#include <string.h>

#define DIR_SIZE 1024

int fnDM_set_process_info(void *hdm, int save, const char *dir)
{
    if (hdm == NULL)
        return 2; /* F_ERR_INVALID_OBJECT */
    *(int *)hdm = save;
    strncpy((char *)hdm + sizeof(int), dir != NULL ? dir : "", DIR_SIZE - 1);
    ((char *)hdm)[sizeof(int) + DIR_SIZE - 1] = '\0';
    return 0;
}
