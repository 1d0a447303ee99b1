/*
 * Stand-in for the Windows app deployment service (Windows.Foundation and
 * Windows.Management.Deployment), which is only there on Windows.
 * It registers nothing: in the background it reads the manifest at the Uri's
 * local path and ends the operation as Completed when its root element is
 * Package, else as Error with the reason in ErrorCode (a COMException, as
 * .NET sees a WinRT error) and ErrorText.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error
    }
}

namespace Windows.Management.Deployment
{
    using Windows.Foundation;

    public class RegisterPackageOptions
    {
        public bool DeveloperMode { get; set; }
    }

    public class DeploymentResult
    {
        public string ErrorText { get; internal set; }
    }

    public class DeploymentOperation
    {
        private readonly object sync = new object();
        private readonly DeploymentResult result = new DeploymentResult();
        private Action<DeploymentOperation, AsyncStatus> completed;

        public AsyncStatus Status { get; private set; }
        public Exception ErrorCode { get; private set; }

        // Called when the operation ends, or at once when set after that
        public Action<DeploymentOperation, AsyncStatus> Completed
        {
            set
            {
                lock (sync)
                {
                    completed = value;
                    if (Status == AsyncStatus.Started)
                    {
                        return;
                    }
                }
                value(this, Status);
            }
        }

        public DeploymentResult GetResults()
        {
            return result;
        }

        internal void Register(string manifestPath)
        {
            try
            {
                XmlDocument manifest = new XmlDocument();
                manifest.Load(manifestPath);
                string root = manifest.DocumentElement.LocalName;
                if (root != "Package")
                {
                    throw new InvalidDataException(string.Format("Root element of {0} is {1}, not Package", manifestPath, root));
                }
                End(AsyncStatus.Completed, null);
            }
            catch (Exception ex)
            {
                result.ErrorText = ex.Message;
                End(AsyncStatus.Error, new COMException(ex.Message, ex.HResult));
            }
        }

        private void End(AsyncStatus status, Exception error)
        {
            Action<DeploymentOperation, AsyncStatus> handler;
            lock (sync)
            {
                ErrorCode = error;
                Status = status;
                handler = completed;
            }
            handler?.Invoke(this, status);
        }
    }

    public class PackageManager
    {
        /// <summary>
        /// Options are ignored and nothing is registered here, unlike the real PackageManager,
        /// which registers the package.
        /// </summary>
        public DeploymentOperation RegisterPackageByUriAsync(Uri manifestUri, RegisterPackageOptions options)
        {
            DeploymentOperation operation = new DeploymentOperation();
            Task.Run(() => operation.Register(manifestUri.LocalPath));
            return operation;
        }
    }
}
