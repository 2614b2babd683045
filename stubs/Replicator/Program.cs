// Stand-in for the LDR-Service, the replicator that works the jobs that the web service files; it
// is another program and replicates directories over LDAP. This one, run once, replicates nothing:
// it marks each job in state Created (1) under the Jobs key as CompletedSuccessfully (256) and
// writes the result that Service reads back, one user line built from the job itself.
// Run it with the service's MONO_REGISTRY_PATH. Every key it opens is closed again, since Mono's
// registry keeps a key's values cached while a handle to it is open.
using System;
using Microsoft.Win32;

class Replicator
{
    const string JobsKeyPath = @"SYSTEM\CurrentControlSet\Services\SolleLia_2006\Replicator\Jobs";

    static int Main()
    {
        RegistryKey jobs = Registry.LocalMachine.OpenSubKey(JobsKeyPath);
        if (jobs == null)
        {
            Console.Error.WriteLine("Can't access " + JobsKeyPath);
            return 1;
        }
        string[] jobIDs = jobs.GetSubKeyNames();
        jobs.Close();

        foreach (string jobID in jobIDs)
        {
            RegistryKey job = Registry.LocalMachine.OpenSubKey(JobsKeyPath + @"\" + jobID, true);
            if ((int)job.GetValue("status", 0) == 1)
            {
                // <DN>;<userStatus>||<proxyStatus>||<domain>;<agent>;<status>;<action>
                string userResponse = job.GetValue("DN", "") + ";0||0||" + job.GetValue("proxy", "") + ";" + job.GetValue("server", "") + ";0;0";
                job.SetValue("returnData", new string[] { userResponse });
                job.SetValue("objectCount", 1);
                job.SetValue("objectProgress", 1);
                job.SetValue("statusText", "Replication completed");
                job.SetValue("status", 256);
                Console.WriteLine("Job {0} replicated: {1}", jobID, userResponse);
            }
            job.Close();
        }
        return 0;
    }
}
