/*
 * Posts an error report to a Discord webhook as a single embed and reports whether the post went
 * through. SendErrorNotification builds a title, an error-message field and, when a stack trace is
 * given, a second field with a shortened copy of it. It sends this as JSON through RestSharp and
 * logs the outcome. Any failure, whether an HTTP status other than 200 or 204 or a thrown
 * exception, is logged and returned as false, so callers never receive an exception from it.
 */
using System.Net;
using RestSharp;

namespace MakeInstaller;

public class DiscordNotifier(string webhookUrl)
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly string _webhookUrl = webhookUrl;
    
    /// <summary>
    /// Returns true only when the webhook answers 200 or 204. The stack trace may be null or empty,
    /// in which case the embed carries just the message field.
    /// </summary>
    public bool SendErrorNotification(string errorTitle, string errorMessage, string errorStackTrace = null)
    {
        try
        {
            // A five-second limit stops a slow or unreachable webhook from stalling the caller's
            // error handling for long.
            var client = new RestClient(_webhookUrl)
            {
                Timeout = 5000
            };
            
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            
            // fields is a List<object> rather than an array so the stack trace field can be
            // appended later; the anonymous object's own properties are read-only.
            var embed = new
            {
                title = "🚨 " + errorTitle,
                color = 16711680, 
                timestamp = DateTime.UtcNow.ToString("o"),
                fields = new List<object>
                {
                    new
                    {
                        name = "Error Message",
                        value = errorMessage,
                        inline = false
                    }
                },
                footer = new
                {
                    text = "SmartGantt Installer Notification"
                }
            };
            
            if (!string.IsNullOrEmpty(errorStackTrace))
            {
                // Discord embeds have character limitations, so truncate the stack trace if too long
                string truncatedStackTrace = errorStackTrace.Length > 1000 ? 
                    errorStackTrace.Substring(0, 997) + "..." : errorStackTrace;
                    
                // Example: a 1,500-character trace keeps its first 997 characters plus "...",
                // exactly 1,000, and the code-block backticks then add six more. A trace of 1,000
                // characters or fewer is sent whole.
                embed.fields.Add(new
                {
                    name = "Stack Trace",
                    value = "```" + truncatedStackTrace + "```",
                    inline = false
                });
            }
            
            // The webhook body takes embeds as an array, even when there is only one.
            var payload = new
            {
                embeds = new[] { embed }
            };
            
            request.AddJsonBody(payload);
            // The outcome is decided by the status code check below, not by whether Execute
            // throws.
            var response = client.Execute(request);
            
            if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.OK)
            {
                Logger.Info("Discord notification successfully sent.");
                return true;
            }
            else
            {
                Logger.Error($"Discord notification send failed: {response.StatusCode} - {response.Content}");
                return false;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Exception occurred while sending Discord notification: " + ex.Message);
            return false;
        }
    }
}
