/*
 * Installs an application on a gateway through a control service client and blocks until the
 * device's progress callback reports an end. The static helpers read the device's
 * installed-application list, throwing VtpException when that listing fails. Install builds setup
 * info from the install info, starts installation with OnProgress as the callback, then waits on
 * an event that OnProgress sets. OnProgress stores the final result in a field before signalling,
 * and Install reads it after waking. The constructor adds a client reference that Dispose
 * releases, so each instance should be disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Vector.VTP.Control;
using XlDeviceAccess.Shared;

namespace XlDeviceAccess.Vtp
{
    /// <summary>
    /// Installs the server application on a gateway, blocking until the device reports completion.
    /// </summary>
    public class VtpApplicationInstaller : IDisposable
    {
        public VtpApplicationInstaller(IControlServiceClient client)
        {
            _client = client;
            // Balanced by Release in Dispose.
            _client.AddRef();
        }

        private readonly IControlServiceClient _client;

        /// <summary>
        /// Starts unsignalled, so WaitOne in Install blocks until OnProgress calls Set; being
        /// auto-reset, it returns to unsignalled once the waiter is released.
        /// </summary>
        private readonly AutoResetEvent mWaitHandle = new AutoResetEvent(false);

        /// <summary>
        /// Written on the callback side just before Set; Install reads it only after WaitOne
        /// returns.
        /// </summary>
        private VtpResult mInstallResult;

        public static bool IsInstalled(IControlServiceClient client, string appId)
        {
            var result = client.GetListOfInstalledApplications(out var appList);
            if (!result.Succeeded)
            {
                throw new VtpException("GetListOfInstalledApplications", result);
            }

            // Application ids are matched case-insensitively.
            return appList.Any(app => app.ApplicationId.Equals(appId, StringComparison.InvariantCultureIgnoreCase));
        }

        public static void DownloadApp(IControlServiceClient client, string appId, string folderPath)
        {
            var result = client.GetListOfInstalledApplications(out var appList);
            if (!result.Succeeded)
            {
                throw new VtpException("GetListOfInstalledApplications", result);
            }

            // If several entries match the id regardless of case, the first in list order is used.
            var application = appList.FirstOrDefault(app =>
                app.ApplicationId.Equals(appId, StringComparison.InvariantCultureIgnoreCase));

            if (application == null)
            {
                throw new InvalidOperationException($"{appId} is not installed.");
            }

            // Throws before this if the list has no matching id.
            var downloadResult = application.DownloadApplicationPlugin(folderPath);
            if (!downloadResult.Succeeded)
            {
                throw new VtpException(nameof(application.DownloadApplicationPlugin), downloadResult);
            }
        }

        public void Install(XlApiServerInfo installInfo)
        {
            var setupInfo = CreateSetupInfo(installInfo);

            var startInstallResult =
                _client.StartInstallAplication(setupInfo,
                    new ProgressNotificationHandler(OnProgress));

            if (!startInstallResult.Succeeded)
            {
                throw new VtpException(nameof(_client.StartInstallAplication), startInstallResult);
            }

            // Blocks with no timeout until progress reaches 100 or a result fails; if the device
            // reports neither this call never returns.
            mWaitHandle.WaitOne();

            // A failure reported through the callback still throws here, even though starting the
            // install succeeded.
            if (!mInstallResult.Succeeded)
            {
                throw new VtpException(nameof(_client.StartInstallAplication), mInstallResult);
            }
        }

        /// <summary>
        /// For example, progress 40 with success just returns; progress 100 with success, or
        /// progress 30 with a failed result, stores the result and releases Install.
        /// </summary>
        private VtpResult OnProgress(ushort progress, VtpResult result)
        {
            // Intermediate progress only passes the result back; a failed result releases the wait
            // at any progress.
            if (progress < 100 && result.Succeeded)
            {
                return result;
            }

            // Stored before Set so that the thread woken in Install sees this result.
            mInstallResult = result;
            mWaitHandle.Set();
            return result;
        }

        private static VtpApplicationSetupInfo CreateSetupInfo(XlApiServerInfo installInfo)
        {
            var setupInfo = new VtpApplicationSetupInfo();

            // Only files directly in SourcePath are added; subfolders are not included.
            foreach (var filePath in Directory.EnumerateFiles(installInfo.SourcePath))
            {
                // Makes each enumerated path absolute, so a relative SourcePath still yields full
                // paths for the setup info.
                var fullPath = Path.GetFullPath(filePath);
                setupInfo.AddSourceFile(fullPath);
            }

            SetParameter(setupInfo.SetExecutable, installInfo.ExecutableName);
            SetParameter(setupInfo.SetApplicationId, installInfo.ApplicationId);
            SetParameter(setupInfo.SetApplicationVersion, installInfo.Version);
            SetParameter(setupInfo.SetAppInstallPartition, VInstallationPartition.ProgramData);
            // The application id doubles as the installation folder name.
            SetParameter(setupInfo.SetInstallationFolder, installInfo.ApplicationId);

            // The application is configured to start automatically as a service, using the program
            // options from the install info.
            var startOptions =
                new VAppExecAutostartConfiguration { AutoStartMode = VAutostartMode.Service, ProgramOptions = installInfo.ProgramOptions };
            SetParameter(setupInfo.SetStartOptions, startOptions);
            return setupInfo;
        }

        /// <summary>
        /// Applies one setter and throws on failure; because the calls run in sequence, the first
        /// failing setter stops setup and later parameters are never set.
        /// </summary>
        private static void SetParameter<TParam>(Func<TParam, VtpResult> func, TParam param)
        {
            var result = func.Invoke(param);

            if (!result.Succeeded)
            {
                throw new VtpException($"Set VtpApplicationSetupInfo parameter failed with error code: {result}.");
            }
        }

        /// <summary>
        /// Releases the reference taken in the constructor, then disposes the wait handle.
        /// </summary>
        public void Dispose()
        {
            _client.Release();
            mWaitHandle.Dispose();
        }
    }
}
