using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Text.Encodings.Web;

namespace Keyport
{
    /// <summary>
    /// Offer marks an update found by Updater.Check that has not started.
    /// </summary>
    enum JobState { Queued, Starting, Running, Paused, Verifying, Done, Failed, Extracting, Offer }
}
