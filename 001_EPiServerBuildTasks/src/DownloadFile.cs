/*
 * MSBuild task that downloads the resource at Url into OutputFile. When VisitSite is set, it first
 * requests the root of the same host and discards the reply. Any existing OutputFile is deleted
 * before the download starts.
 */
namespace EPiServer.Build.Tasks
{
    using System;
    using System.IO;
    using System.Net;
    using Microsoft.Build.Utilities;
    using Microsoft.Build.Framework;

    public class DownloadFile : Task
    {
        private string outputFile;
        private string url;
        private bool visitSite = false;

        [Required]
        public string OutputFile
        {
            get { return outputFile; }
            set { outputFile = value; }
        }

        [Required]
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        public bool VisitSite
        {
            get { return visitSite; }
            set { visitSite = value; }
        }

        public override bool Execute()
        {
            // new Uri throws for a relative or malformed Url, before anything is visited, deleted
            // or fetched.
            Uri file = new Uri(Url);

            if (VisitSite) 
            {
                Console.WriteLine(string.Format("Visiting: {0}", file.GetLeftPart(UriPartial.Authority)));
                WebClient client = new WebClient();
                client.DownloadData(file.GetLeftPart(UriPartial.Authority));
            }

            if (File.Exists(OutputFile))
            {
                Console.WriteLine(string.Format("Deleting: {0}", OutputFile));
                File.Delete(OutputFile);
            }

            Console.WriteLine(string.Format("Downloading from {0} to {1}", file, OutputFile));
            WebClient theClient = new WebClient();
            theClient.DownloadFile(file, OutputFile);
            // No exception is caught here, so a failed request or write ends the task with an
            // exception rather than a false result.
            return true;

        }

        public DownloadFile()
        { }
    }
}
