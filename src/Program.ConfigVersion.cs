/*
 * Asks the update server for the latest config version and logs it. Any failure is logged as a
 * warning instead of thrown, so the caller carries on. Failures include a bad connection or an
 * answer that IsFinished rejects.
 */
using RestSharp;

namespace MakeInstaller;

public partial class Program
{
    public static void LogCurrentConfigVersion()
    {
        try
        {
            var client = new RestClient(string.Format(UploadApi, "config"))
            {
                Timeout = LatestConfigVersionTimeout,
            };
            if (UseCertificate)
            {
                client.RemoteCertificateValidationCallback = ValidateUpdateServerCertificate;
            }
            var jsonObject = GetJsonObjectCollection(client.Execute(new RestRequest(Method.GET)));
            if (!IsFinished(jsonObject))
            {
                throw new Exception(jsonObject["message"].GetValue().ToString());
            }
            Logger.Info("    current config version : " + jsonObject["version"].GetValue());
        }
        catch (Exception ex)
        {
            Logger.Warn("    The current config version could not be read: " + ex.Message);
        }
    }
}
