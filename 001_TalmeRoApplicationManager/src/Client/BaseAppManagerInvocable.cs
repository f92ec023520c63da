/*
 * Base for work that runs in the current process for an administrator, or otherwise inside the App
 * Manager service. The client sends the subclass's assembly path, type name and state; the server
 * side restores that state and executes it.
 */
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Client
{
    public abstract class BaseAppManagerInvocable : IAppManagerInvocable
    {
        /// <summary>
        /// Success is returned only if DoExecute returns normally; its exceptions propagate.
        /// </summary>
        public AppManagerResult Execute()
        {
            this.DoExecute();
            return new AppManagerResult(AppManagerResultStatus.Success);
        }

        protected abstract void DoExecute();

        public AppManagerResult ExecuteOrInvoke()
        {
            if (AdminChecker.IsAdmin())
            {
                return this.Execute();
            }
            else
            {
                return this.Invoke();
            }
        }

        public AppManagerResult Invoke()
        {
            IAppManager appManager = AppManagerClientFactory.GetNewAppManager();
            var type = this.GetType();
            return appManager.Invoke(type.Assembly.Location, type.FullName, this.GetState(), null);
        }

        /// <summary>
        /// GetState and RestoreState must agree on the array layout, since the server rebuilds the
        /// object's state from it.
        /// </summary>
        protected abstract object[] GetState();

        protected abstract void RestoreState(object[] state);

        /// <summary>
        /// The waitedForMutex flag is not used.
        /// </summary>
        AppManagerResult IAppManagerInvocable.Invoke(bool waitedForMutex, object state)
        {
            this.RestoreState((object[])state);

            return this.Execute();
        }
    }
}
