using System;
using System.Net;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

public class TouchSite : Task
{
    string _url;

    public TouchSite()
    {
    }

    #region ITask Members

    public override bool Execute()
    {
        try
        {
            // Script to make a request to a web page don't need any response, just
            // a visit to the page so that we can update stats on the master
            // publisher after this publisher has been updated.
            Log.LogMessage(MessageImportance.Normal, "Making request to {0}", Url);
            // The response is thrown away; only the fact that the page was requested matters.
            new WebClient().DownloadData(Url);
            
        }
        catch (Exception ex)
        {
            Log.LogError("Request failed");
            // The exception is logged after the general message so the build log shows the cause.
            Log.LogErrorFromException(ex, true);
            return false;
        }
        return true;
    }

    #endregion

    [Required]
    public string Url
    {
        get
        {
            return _url;
        }
        set
        {
            _url = value;
        }
    }
}
