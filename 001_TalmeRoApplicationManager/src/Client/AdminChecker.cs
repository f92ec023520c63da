using System.Security.Principal;

namespace TalmeRo.ApplicationManager.Client
{
    public static class AdminChecker
    {
        /// <summary>
        /// Returns true when the current user is in the Administrators role.
        /// </summary>
        public static bool IsAdmin()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
