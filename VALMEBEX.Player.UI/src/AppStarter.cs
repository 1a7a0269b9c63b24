/*
 * The program's start and end apart from its windows, run on the UI thread: the image and GUI
 * thread helpers, the clock over the system settings key, then the application context; at the
 * end the content searches are stopped, the context is disposed and the clock stopped.
 */
using Microsoft.Win32;
using VALMEBEX.Clock;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.Logic.Images;
using VALMEBEX.Player.Logic.Threading;
using VALMEBEX.Player.UI.Contexts.Default;

namespace VALMEBEX.Player.UI
{
    internal static class AppStarter
    {
        public static DefaultApplicationContext Start()
        {
            ImageTools.InitializeImageTools(new ImageToolsImplementor());
            GuiThreadDispatcher.InitializeInGuiThread(new GuiThreadDispatcherImplementor());
            DeltaClock.Start(Registry.CurrentUser.CreateSubKey(DefaultGlobalContext.RegistryPathSystemSettings));

            return new DefaultApplicationContext();
        }

        public static void Stop(DefaultApplicationContext applicationContext)
        {
            Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.StopSearchController, null);
            applicationContext.Dispose();
            DeltaClock.Stop();
        }
    }
}
