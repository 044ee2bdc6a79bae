/*
 * Entries of the home menu, each tagged with a MenuItem attribute string. MyDoctors and
 * DoctorDetails share the same string. Search through About take the implicit values 0 to 11.
 */
using Pelnelio.Languages;

namespace Pelnelio.Models
{
    public enum HomeMenuItemType
    {
        [MenuItem("\uF002")] Search,
        [MenuItem("\uF073")] MyAgenda,
        [MenuItem("\uF0F0")] MyDoctors,
        [MenuItem("\uF0F0")] DoctorDetails,
        [MenuItem("\uF7F5")] Chat,
        [MenuItem("\uF658")] Inbox,
        [MenuItem("\uF1DA")] History,
        [MenuItem("\uF004")] Blog,
        [MenuItem("\uF013")] Preferences,
        [MenuItem("\uF128")] Support,
        [MenuItem("\uF059")] Survey,
        [MenuItem("\uF05A")] About,
        /// <summary>
        /// No page: the handlers keep it out of every menu.
        /// </summary>
        Invalid = -1,
    }
}
