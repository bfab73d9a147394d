/*
 * Stand-in for Windows' shell32.dll, as far as TalreRia reaches it: SHChangeNotify (Installer and
 * ModernMenu tell the shell that file associations changed; there is no shell here to tell, so the
 * notice is accepted) and SHQueryUserNotificationState (Background asks whether the user is busy;
 * this machine has no full-screen, presentation or quiet-time state, so the answer is always
 * QUNS_ACCEPTS_NOTIFICATIONS).
 */
#include <stdint.h>

#define QUNS_ACCEPTS_NOTIFICATIONS 5

void SHChangeNotify(int32_t event_id, uint32_t flags, const void *item1, const void *item2)
{
    (void)event_id; (void)flags; (void)item1; (void)item2;
}

int32_t SHQueryUserNotificationState(int32_t *state)
{
    if (!state) return (int32_t)0x80004003;   /* E_POINTER */
    *state = QUNS_ACCEPTS_NOTIFICATIONS;
    return 0;   /* S_OK */
}
