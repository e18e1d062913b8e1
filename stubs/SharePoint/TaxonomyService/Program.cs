// Stand-in for SharePoint: serves the taxonomy web service of the site in the folder named by
// SHAREPOINT_STANDIN until the process is stopped.
using System;
using System.Threading;
using Microsoft.SharePoint.Client.Taxonomy;

namespace TaxonomyService
{
    static class Program
    {
        static void Main()
        {
            using (new TaxonomyClientService())
            {
                Console.WriteLine("Taxonomy web service of {0} is running", Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN"));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
