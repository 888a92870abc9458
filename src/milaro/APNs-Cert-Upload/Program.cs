/*
 * Sends the contents of a message file as the body of an HTTP POST to a given URL, presenting a
 * client certificate loaded from a PFX embedded in the assembly, and saves the server's reply. The
 * four arguments are, in order, the URL, the request body file, the file that receives the full
 * response, and a version string added to the User-Agent. Each stage that sits in a try block
 * prints the exception and exits with code 1 on failure, so later steps can assume earlier ones
 * succeeded. When the reply contains "Message:", the text after that marker is also written to a
 * fixed file in the working directory.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Reflection;

namespace APNs_Cert_Upload
{
    class Program
    {
        static void Main(string[] args)
        {
            // Any argument count other than exactly four ends the process with code 1 before any
            // file or network access.
            if (args.Length != 4)
            {
                Console.Write("Wrong args");
                Environment.Exit(1);
            }
            var url = args[0];
            var csr_verify_message_file_path = args[1];
            var response_file_path = args[2];
            var client_version = args[3];

            // Both output file names are relative, so they resolve against the current working
            // directory; the PFX name is a manifest resource name, not a path on disk.
            var certificate_message_file_path = "apnscsr.message";
            var cert_pfx_file_path = "apcert.pfx";
            var cert_pfx_file_password = "PFX_PASSWORD_PLACEHOLDER";

            /* Load certificate file in resource */

            X509Certificate2 cert = null;
            {
                // Loading the certificate is not inside a try block, so a missing resource or
                // wrong password ends the program with an unhandled exception instead of exit code
                // 1.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(cert_pfx_file_path);
                Byte[] arr = new Byte[stream.Length];
                stream.Read(arr, 0, arr.Length);

                cert = new X509Certificate2(arr, cert_pfx_file_password);
            }

            /* Setting authentication for server */

            ServicePointManager.ServerCertificateValidationCallback = delegate(Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                // Accepts the server certificate only when the platform reports no chain or name
                // errors; because it is set on ServicePointManager, it applies to every request
                // this process makes.
                return (errors == SslPolicyErrors.None);
            };

            HttpWebRequest httpWebRequest = null;
            try
            {
                // The cast requires an http or https URL; another scheme or a malformed URL lands
                // in the catch and exits.
                httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Environment.Exit(1);
            }

            try
            {
                // Add the Client Certificate to the request
                if (cert != null)
                {
                    // The certificate is offered to the server during the TLS handshake for client
                    // authentication.
                    httpWebRequest.ClientCertificates.Add(cert);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Environment.Exit(1);
            }

            try
            {
                // Set the request properties and proxy
                httpWebRequest.Method = "POST";
                httpWebRequest.MediaType = "HTTP/1.1";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                httpWebRequest.UserAgent = "SELLEZO APNs Client " + client_version;

                Console.WriteLine("Set default proxy");
                httpWebRequest.Proxy = WebRequest.DefaultWebProxy;
                // The proxy authenticates with the current user's default credentials; the next
                // line prints the proxy chosen for this URL, or the URL itself when the proxy is
                // bypassed.
                httpWebRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                Console.WriteLine(httpWebRequest.Proxy.GetProxy(new Uri(url)));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Environment.Exit(1);
            }

            /* Set request body */

            StreamReader sr = null;
            string body = "";
            try
            {
                sr = new StreamReader(csr_verify_message_file_path);
                body = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Environment.Exit(1);
            }

            Byte[] byteArray = null;
            try
            {
                // ASCII encoding turns each non-ASCII character into '?'. The byte count set as
                // ContentLength must equal what is written to the request stream below.
                byteArray = Encoding.ASCII.GetBytes(body);
                httpWebRequest.ContentLength = byteArray.Length;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Environment.Exit(1);
            }

            Stream dataStream = null;
            try
            {
                dataStream = httpWebRequest.GetRequestStream();

                // Write the data to the request stream.
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
            }
            catch (WebException wex)
            {
                Console.WriteLine("GetRequestStream");
                Console.WriteLine(wex.Status);
                // Only ProtocolError carries an HTTP response with a status code; for other
                // statuses only the status name is printed.
                if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    var errorRes = (HttpWebResponse)wex.Response;
                    var strStatus = errorRes.StatusCode.ToString();
                    var iStatus = (int)errorRes.StatusCode;
                    Console.WriteLine("Status Code : {0} ({1})", strStatus, iStatus);
                    Console.WriteLine("Status Description : {0}", errorRes.StatusDescription);
                }
                Environment.Exit(1);
            }
            catch (Exception e)
            {
                Console.WriteLine("GetRequestStream");
                Console.WriteLine(e);
                Environment.Exit(1);
            }

            /* Get response to a request */

            HttpWebResponse httpResponse = null;
            try
            {
                // GetResponse throws a WebException for error statuses such as 4xx and 5xx, so
                // only a successful response reaches the reading step.
                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (WebException wex)
            {
                Console.WriteLine("GetResponse");
                Console.WriteLine(wex.Status);
                if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    var errorRes = (HttpWebResponse)wex.Response;
                    var strStatus = errorRes.StatusCode.ToString();
                    var iStatus = (int)errorRes.StatusCode;
                    Console.WriteLine("Status Code : {0} ({1})", strStatus, iStatus);
                    Console.WriteLine("Status Description : {0}", errorRes.StatusDescription);
                }
                Environment.Exit(1);
            }
            catch (Exception e)
            {
                Console.WriteLine("GetResponse");
                Console.WriteLine(e);
                Environment.Exit(1);
            }

            var responseValue = "";
            StreamReader objReader = null;
            try
            {
                /* Read response */

                dataStream = httpResponse.GetResponseStream();
                // The body is decoded as UTF-8 whatever charset the server declares.
                objReader = new StreamReader(dataStream, Encoding.UTF8);
                responseValue = objReader.ReadToEnd();

                objReader.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("GetResponseStream");
                Console.WriteLine(e);
                Environment.Exit(1);
            }

            /* Write to file */

            if (responseValue.Contains("Message:"))
            {
                Console.Write(responseValue);
                // For a reply "OK Message:ABC" the split gives ["OK ", "ABC"] and "ABC" is
                // written; if the marker occurs twice, only the text between the first and second
                // occurrence is saved.
                var resCertValue = responseValue.Split(new string[] { "Message:" }, StringSplitOptions.None);
                TextWriter tw = new StreamWriter(certificate_message_file_path);
                tw.Write(resCertValue[1]);
                tw.Close();
            }

            // The full response is written whether or not the marker was found, replacing any
            // existing file at that path.
            TextWriter tw2 = new StreamWriter(response_file_path);
            tw2.Write(responseValue);
            tw2.Close();

            // "End" is printed only after every step succeeded.
            Console.Write("End");
        }
    }
}
