/*
 * Wraps one VTP application, found by id through a control service client, and can report whether
 * it runs, start it and update it. The application object is looked up on first use and then
 * cached. The client's reference count is raised for the wrapper's lifetime, so instances belong
 * in a using block. Update stops running processes before installing but does not restart them;
 * the caller starts the application again afterwards.
 */
using System;
using System.Linq;
using Vector.VTP.Control;
using XlDeviceAccess.Shared;

namespace XlDeviceAccess.Vtp
{
    public class VtpApplication : IDisposable
    {
        private readonly string _appId;

        private readonly IControlServiceClient _client;

        private IVtpApplication _vtpApplication;

        /// <summary>
        /// After the first successful lookup the cached object is returned. A failed lookup throws
        /// VtpException with the call's HRESULT.
        /// </summary>
        private IVtpApplication InternalVtpApplication
        {
            get
            {
                if (_vtpApplication != null)
                {
                    return _vtpApplication;
                }

                var result = _client.GetApplicationById(_appId, ref _vtpApplication);

                if (!result.Succeeded)
                {
                    throw new VtpException(nameof(IControlServiceClient.GetApplicationById), result);
                }

                return _vtpApplication;
            }
        }

        public VtpApplication(string appId, IControlServiceClient client)
        {
            _appId = appId;
            _client = client;
            // Paired with Release in Dispose, this keeps the shared client alive while this
            // wrapper uses it.
            _client.AddRef();
        }

        public void Dispose()
        {
            _client.Release();
        }

        public bool IsRunning()
        {
            // True if any remote process reports running, so an empty process list counts as not
            // running.
            return InternalVtpApplication.RemoteProcessInformationList.Any(p => p.IsRunning);
        }

        public void Start(string programOption)
        {
            // Starting an application that is already running does nothing, so Start can be called
            // more than once.
            if (IsRunning())
            {
                return;
            }

            var result = InternalVtpApplication.Start(programOption, out _);

            if (!result.Succeeded)
            {
                throw new VtpException(nameof(InternalVtpApplication.Start), result);
            }
        }

        public void Update(InstallationMode mode, XlApiServerInfo info)
        {
            if (mode == InstallationMode.UseExisting)
            {
                return;
            }

            // Force always reinstalls. Update reinstalls only when the server version is above the
            // installed one; an equal version skips the install.
            var updateRequired = mode == InstallationMode.Force ||
                                 info.Version > InternalVtpApplication.ApplicationVersion;

            if (!updateRequired)
            {
                return;
            }

            // Running processes are stopped first, and a failed stop throws before anything is
            // installed.
            if (IsRunning())
            {
                var stopResult = InternalVtpApplication.StopAll();
                if (!stopResult.Succeeded)
                {
                    throw new VtpException(nameof(InternalVtpApplication.StopAll), stopResult);
                }
            }

            // The installer works through the same client and is disposed right after installing.
            using (var installer = new VtpApplicationInstaller(_client))
            {
                installer.Install(info);
            }
        }
    }
}
