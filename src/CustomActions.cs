/*
 * Registers the machine with a remote server over HTTPS as a Windows Installer custom action.
 * RegisterMachine copies dialog texts, a saved thumbprint, the server address, credentials and the
 * UI level from the session into static fields. It checks the URL, installs a process-wide
 * certificate callback, then calls checkonline, logon and registermachine in that order on one
 * RestClient. The steps share static state: the callback sets the certificate flags that
 * RegisterMachine reads after the first probe, and Logon stores the token that the registration
 * request needs. On success the machine details and thumbprint go back into session properties and
 * a registry value is written.
 */
using Horizon.Recording.Common.Credential;
using Horizon.Recording.Common.Types;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using RestSharp;
using Newtonsoft.Json;

namespace Horizon.Recording.Agent.Registration
{
    public class CustomActions
    {
        /// <summary>
        /// Hex certificate hash, compared case-insensitively in the callback. It starts from the
        /// TRUSTEDTHUMBPRINT property, is replaced when the user accepts a certificate, and is
        /// written back to that property on success.
        /// </summary>
        public static string TrustedThumbPrint = "";
        /// <summary>
        /// Set only by AcceptTrustedCertifications when the user answers Yes; RegisterMachine reads
        /// it to decide whether the availability probe is retried.
        /// </summary>
        public static bool CertAdded = false;
        /// <summary>
        /// Set by the callback on a No answer or whenever an untrusted certificate is met in silent
        /// mode; RegisterMachine then returns without showing the connection dialog.
        /// </summary>
        public static bool CertRefused = false;
        /// <summary>
        /// Every helper logs through this field, so RegisterMachine must assign it before calling
        /// any of them; until then they would throw a NullReferenceException.
        /// </summary>
        public static Session _session = null;
        /// <summary>
        /// Becomes true only when MACHINEISTEMPLATE is exactly "True"; nothing resets it to false
        /// afterwards.
        /// </summary>
        public static bool isTemplate = false;
        /// <summary>
        /// Filled by a successful Logon; AddAuthTokenToRequest dereferences it, so registration
        /// must run after logon.
        /// </summary>
        public static UserToken _jwt = null;
        public static RegisteredMachine _machineDetails = null;
        /// <summary>
        /// True when UILevel is 2 or 3; dialogs are then replaced by log lines and errors return
        /// Failure.
        /// </summary>
        public static bool IsSilent = false;

        /// <summary>
        /// Message templates loaded from session properties. The URL message gets the URL as {0},
        /// the unspecified-failure message gets the exception text, and the untrusted-certificate
        /// message gets newline, thumbprint, issuer and subject as {0} to {3}.
        /// </summary>
        public static string CA_CONNECTION_FAILURE_TITLE = "";
        public static string CA_CONNECTION_FAILURE_MESSAGE = "";
        public static string CA_URL_INVALID_MESSAGE = "";
        public static string CA_UNSPECIFIED_FAILURE_MESSAGE = "";
        public static string CA_AUTHENTICATION_FAILURE_TITLE = "";
        public static string CA_AUTHENTICATION_FAILURE_MESSAGE = "";
        public static string CA_REGISTRATION_FAILURE_TITLE = "";
        public static string CA_REGISTRATION_FAILURE_MESSAGE = "";
        public static string CA_UNTRUSTED_CERT_TITLE = "";
        public static string CA_UNTRUSTED_CERT_MESSAGE = "";

        /// <summary>
        /// Used both as the registration request body, where only Name and IsTemplate are set, and
        /// as the type the response is deserialized into before it is stored in
        /// MACHINEINSTALLCONFIG.
        /// </summary>
        public class RegisteredMachine
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public bool IsTemplate { get; set; }
            public string RefreshToken { get; set; }
        }

        /// <summary>
        /// Returns Failure only in silent mode; interactively the user has already seen a dialog
        /// and the action reports Success.
        /// </summary>
        public static ActionResult ReturnSilentModeError()
        {
            if (IsSilent)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// In silent mode only the message is logged, and the title, buttons and icon are ignored;
        /// _session must already be set.
        /// </summary>
        public static void HandleSilentModeDialog(string message, string title, MessageBoxButtons buttons = System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon icon = System.Windows.Forms.MessageBoxIcon.Error)
        {
            if (!IsSilent)
            {
                MessageBox.Show(
                    message,
                    title,
                    buttons,
                    icon
                );
            }
            else
            {
                _session.Log("Error: {0}", message);
            }
        }

        public static void ThrowSilentURLError(string url)
        {

            HandleSilentModeDialog(
                string.Format(CA_URL_INVALID_MESSAGE, url),
                CA_CONNECTION_FAILURE_TITLE,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        /// <summary>
        /// Runs in a fixed order: read properties, validate the URL, install the certificate
        /// callback, probe, log on, register, then save state. Each failing step shows or logs its
        /// own message and stops there.
        /// </summary>
        [CustomAction]
        public static ActionResult RegisterMachine(Session session)
        {
            try
            {
                _session = session;

                //Get Dialog Parameters
                CA_CONNECTION_FAILURE_TITLE = session["CA_CONNECTION_FAILURE_TITLE"];
                CA_CONNECTION_FAILURE_MESSAGE = session["CA_CONNECTION_FAILURE_MESSAGE"];
                CA_URL_INVALID_MESSAGE = session["CA_URL_INVALID_MESSAGE"];
                CA_UNSPECIFIED_FAILURE_MESSAGE = session["CA_UNSPECIFIED_FAILURE_MESSAGE"];
                CA_AUTHENTICATION_FAILURE_TITLE = session["CA_AUTHENTICATION_FAILURE_TITLE"];
                CA_AUTHENTICATION_FAILURE_MESSAGE = session["CA_AUTHENTICATION_FAILURE_MESSAGE"];
                CA_REGISTRATION_FAILURE_TITLE = session["CA_REGISTRATION_FAILURE_TITLE"];
                CA_REGISTRATION_FAILURE_MESSAGE = session["CA_REGISTRATION_FAILURE_MESSAGE"];
                CA_UNTRUSTED_CERT_TITLE = session["CA_UNTRUSTED_CERT_TITLE"];
                CA_UNTRUSTED_CERT_MESSAGE = session["CA_UNTRUSTED_CERT_MESSAGE"];

                // Read before the callback is installed, so a thumbprint accepted earlier lets the
                // first probe pass without a prompt.
                string thumb = _session["TRUSTEDTHUMBPRINT"];

                if (!string.IsNullOrEmpty(thumb))
                {
                    session.Log("Passed Thumbprint: {0}", thumb);
                    TrustedThumbPrint = thumb;
                }

                session.Log("Begin Machine Registration");
                session.Log("Attempting to connect to: {0}", session["SERVERADDRESSPROP"]);

                // UILevel 2 and 3 are the installer's no-UI and basic-UI levels, where no modal
                // dialog should appear.
                string UILevel = session["UILevel"];

                session.Log("UILevel: {0}", UILevel);

                if (UILevel == "2" || UILevel == "3")
                {
                    IsSilent = true;
                }

                //Verify Server address
                Uri uriOut = null;
                string server = session["SERVERADDRESSPROP"];

                // A relative string such as "host/api" fails TryCreate and goes to the else
                // branch.
                if (Uri.TryCreate(server, UriKind.Absolute, out uriOut))
                {
                    //Check for null scheme
                    if (string.IsNullOrEmpty(uriOut.Scheme))
                    {
                        session.Log("Invalid url: {0}. Ensure to include the https:// prefix", uriOut);

                        ThrowSilentURLError(server);

                        return ReturnSilentModeError();
                    }

                    //Check for valid scheme
                    if (uriOut.Scheme.ToLower() != "https")
                    {
                        session.Log("Invalid url: {0}. Ensure to include the https:// prefix", uriOut);

                        ThrowSilentURLError(server);
                        return ReturnSilentModeError();
                    }
                }
                else
                {
                    // uriOut is null in this branch, so the log shows an empty URL and the raw
                    // string is reported through ThrowSilentURLError.
                    session.Log("Invalid url: {0}. Ensure to include the https:// prefix", uriOut);

                    ThrowSilentURLError(server);
                    return ReturnSilentModeError();
                }


                // One client with one cookie container carries all three requests, so cookies set
                // by the server during logon go with the registration call.
                RestClient _client = new RestClient(server);

                _client.CookieContainer = new CookieContainer();

                // Must run before the first request; it changes ServicePointManager settings for
                // the whole process.
                InvalidCertificateHandler();
                session.Log("Attempting to check server availability");
                //Get Credentials
                string username = session["USER_NAME"];
                string password = session["USER_PASSWORD"];

                session.Log(session["MACHINEISTEMPLATE"]);

                if (session["MACHINEISTEMPLATE"] == "True")
                {
                    isTemplate = true;
                }


                session.Log("Machine is template: {0}", isTemplate);


                // With an untrusted certificate the first probe fails even when the user accepts
                // it, because the callback returns false. The accepted thumbprint then matches on
                // the second probe. A plain network failure sets neither flag and is not retried.
                bool conn = CatchCertificateHandler(_client);

                if (!conn)
                {
                    if (CertRefused)
                    {
                        return ReturnSilentModeError();
                    }
                    else if (CertAdded)
                    {
                        //Re-call
                        conn = CatchCertificateHandler(_client);
                    }
                }


                if (!conn)
                {
                    HandleSilentModeDialog(
                        CA_CONNECTION_FAILURE_MESSAGE,
                        CA_CONNECTION_FAILURE_TITLE,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);

                    return ReturnSilentModeError();
                }

                LoginViewModel _auth = new LoginViewModel()
                {
                    username = username,
                    password = password
                };

                //Authenticate the user
                if (!Logon(_client, _auth))
                {
                    HandleSilentModeDialog(
                        CA_AUTHENTICATION_FAILURE_MESSAGE,
                        CA_AUTHENTICATION_FAILURE_TITLE,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);

                    return ReturnSilentModeError();
                }

                //Register the machine

                if (!RegisterMachineWithServer(_client))
                {
                    HandleSilentModeDialog(
                        CA_REGISTRATION_FAILURE_MESSAGE,
                        CA_REGISTRATION_FAILURE_TITLE,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);

                    return ReturnSilentModeError();
                }

                // Set only after the probe, logon and registration have all returned 200.
                session["CONNECTSUCCESSFUL"] = "1";

                if (!string.IsNullOrEmpty(TrustedThumbPrint))
                {
                    session.Log("Saving Thumbprint: {0}", TrustedThumbPrint);

                    _session["TRUSTEDTHUMBPRINT"] = TrustedThumbPrint;
                }

                // Runs only on the success path; a registry error here goes to the catch below.
                CreateHznProductVersion();

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // Catches anything thrown above, including deserialization and registry errors,
                // and reports the full exception text inside the unspecified-failure template.
                HandleSilentModeDialog(
                    string.Format(CA_UNSPECIFIED_FAILURE_MESSAGE, ex.ToString())
                    , CA_CONNECTION_FAILURE_TITLE
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Error);
                return ReturnSilentModeError();
            }
        }



        /// <summary>
        /// Sends GET api/checkonline and returns true only on a 200 response. A certificate
        /// rejected by the callback shows up as a non-OK status, not as a return value from the
        /// callback itself.
        /// </summary>
        public static bool CatchCertificateHandler(RestSharp.RestClient _client)
        {
            _session.Log("Attempting to register with the remote server");
            RestRequest request = new RestRequest("api/checkonline", Method.GET);

            return ValidateRestResponse(_client.Execute(request));
        }


        /// <summary>
        /// Posts the credentials as JSON. On 200 the body is deserialized into UserToken and kept
        /// in _jwt; invalid JSON throws into RegisterMachine's catch.
        /// </summary>
        public static bool Logon(RestClient _client, LoginViewModel creds)
        {
            _session.Log("Attempting to authenticate with the remote server");
            RestRequest request = new RestRequest("api/logon", Method.POST);
            request.AddJsonBody(creds);
            request = FormatRestRequest(request);

            var response = _client.Execute(request);

            if (ValidateRestResponse(response))
            {
                _jwt = JsonConvert.DeserializeObject<UserToken>(response.Content);
                return true;
            }

            return false;
        }

        public static RestRequest FormatRestRequest(RestRequest Request)
        {
            Request.AddHeader("Content-Type", "application/json");
            return Request;
        }

        /// <summary>
        /// Reads _jwt.jwt, so it throws if Logon has not succeeded first.
        /// </summary>
        public static RestRequest AddAuthTokenToRequest(RestRequest Request)
        {
            Request.AddHeader("Authorization", string.Format("Bearer {0}", _jwt.jwt));
            return Request;
        }

        /// <summary>
        /// Posts the machine name and template flag with the bearer token. On 200 the response
        /// object is re-serialized as compact JSON, base64-encoded and stored in
        /// MACHINEINSTALLCONFIG.
        /// </summary>
        public static bool RegisterMachineWithServer(RestClient _client)
        {
            _session.Log("Attempting to register with the machine remote server");

            RestRequest request = new RestRequest("api/registermachine", Method.POST);
            request = FormatRestRequest(request);
            request = AddAuthTokenToRequest(request);

            request.AddJsonBody(new RegisteredMachine()
            {
                IsTemplate = isTemplate,
                Name = Environment.MachineName
            });

            var response = _client.Execute(request);

            if (ValidateRestResponse(response))
            {
                _machineDetails = JsonConvert.DeserializeObject<RegisteredMachine>(response.Content);


                //Store RefreshToken
                string machineDetailsJson = JsonConvert.SerializeObject(_machineDetails, Newtonsoft.Json.Formatting.None);

                // UTF-8 bytes to base64; for example the JSON "{}" becomes "e30=".
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(machineDetailsJson));

                // Store that in the session property
                _session["MACHINEINSTALLCONFIG"] = _session.Format(encoded);

                return true;
            }
            return false;
        }

        /// <summary>
        /// The logged ResponseStatus is RestSharp's transport status, not the HTTP code. Only 200
        /// counts as success, so 201 or 204 return false.
        /// </summary>
        public static bool ValidateRestResponse(IRestResponse _response)
        {
            _session.Log(DateTime.Now.ToString("HH:mm:ss:FFFF") + " - [4] - Response From URI and Code: " + JsonConvert.SerializeObject(_response.ResponseUri, Newtonsoft.Json.Formatting.Indented) + " - " + JsonConvert.SerializeObject(_response.ResponseStatus.ToString(), Newtonsoft.Json.Formatting.Indented));


            if (_response.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enables TLS 1.0, 1.1 and 1.2 and replaces any existing validation callback for every
        /// HTTPS request in the process.
        /// </summary>
        public static void InvalidCertificateHandler()
        {
            //Callback for ssl cert handler
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptTrustedCertifications);
        }

        /// <summary>
        /// Accepts any certificate without policy errors. Otherwise it accepts only one whose hash
        /// matches TrustedThumbPrint, refuses automatically in silent mode, and asks the user
        /// interactively.
        /// </summary>
        private static bool AcceptTrustedCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            _session.Log("SSL Cert callback");
            _session.Log(certification.Subject);
            _session.Log(certification.Issuer);

            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                // GetCertHashString returns the SHA-1 hash as uppercase hex, which is why the
                // comparison lowercases both sides.
                string thumbprint = certification.GetCertHashString();

                _session.Log("Untrusted Certificate: {0}", thumbprint);

                //Thumbprint already trusted
                if (TrustedThumbPrint.ToLower() == thumbprint.ToLower())
                {
                    return true;
                }

                if (IsSilent)
                {
                    CertRefused = true;
                    return false;
                }

                // Prompt user
                if (MessageBox.Show(
                        string.Format(CA_UNTRUSTED_CERT_MESSAGE, Environment.NewLine, thumbprint, certification.Issuer, certification.Subject),
                        CA_UNTRUSTED_CERT_TITLE,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    CertAdded = true;

                    // Save thumbprint
                    TrustedThumbPrint = thumbprint;
                }
                else
                {
                    CertRefused = true;
                }

                // Returns false even after Yes, so the current request fails and RegisterMachine's
                // retry is the one that gets through.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the 64-bit registry view of LocalMachine whatever the process bitness, opens the
        /// key writable or creates it, sets ProductVersion as a string and closes both handles.
        /// </summary>
        public static void CreateHznProductVersion()
        {
            //Create HZN Version key
            Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

            //Navigate to the key
            Microsoft.Win32.RegistryKey vdmKey = localKey.OpenSubKey("Software\\EvteTo, Inc.\\EvteTo VDM", true);

            //Create the VDM Key
            if (vdmKey == null)
            {
                vdmKey = localKey.CreateSubKey("Software\\EvteTo, Inc.\\EvteTo VDM");

            }

            vdmKey.SetValue("ProductVersion", "8.14.0");

            vdmKey.Close();
            localKey.Close();
        }
    }
}
