/*
 * These tests call Service's replication-job methods against a real registry tree and check what
 * they store, return and delete. The constructor writes the WebService settings and the proxy,
 * server and Jobs keys that Service looks up. CreateJob creates jobs through Service, and
 * FinishJob writes the values a completed job carries straight into the registry. Tests share this
 * registry tree across instances, so each instance's random user name and the constructor's reset
 * of settings are what keep tests from seeing each other's jobs or settings.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Each test files its own jobs under its own user into the registry tree that Service reads
// (below MONO_REGISTRY_PATH), and plays the replicator where a finished job is needed.
public class ServiceTests
{
    const string Root = @"SYSTEM\CurrentControlSet\Services\SolleLia_2006";
    const string JobsKeyPath = Root + @"\Replicator\Jobs";
    /// <summary>
    /// These return codes are compared against Service results and must match the values Service
    /// uses.
    /// </summary>
    const int Created = 1, CompletedSuccessfully = 256, ErrorJobNonExistent = 259, ErrorJobAuthenticate = 260,
        ErrorWrongJobState = 276, ErrorProxyNotConfigured = 277, ErrorLDAPServerNotConfigured = 278;

    /// <summary>
    /// A new DN for each test instance, so a per-user query finds only the jobs that test created.
    /// </summary>
    readonly string user = "cn=" + Guid.NewGuid().ToString("N") + ",dc=example";

    public ServiceTests()
    {
        using (RegistryKey web = Registry.LocalMachine.CreateSubKey(Root + @"\WebService"))
        {
            // Reset on every construction because the key outlives each test and one test sets it
            // to 1; with 0, reading a finished job's status leaves the job in place.
            web.SetValue("AutomaticallyDeleteStatus", 0);
            using (RegistryKey log = web.CreateSubKey("log"))
            {
                log.SetValue("logFilename", Path.Combine(Path.GetTempPath(), "ServiceTests.log"));
                log.SetValue("logLevel", 4);
            }
        }
        // Only the existence of these keys matters for creating a job, so they are closed at once;
        // the names match the proxy and server passed in CreateJob.
        Registry.LocalMachine.CreateSubKey(Root + @"\Replicator\Proxies\proxy1").Close();
        Registry.LocalMachine.CreateSubKey(Root + @"\Replicator\Servers\ldap1").Close();
        Registry.LocalMachine.CreateSubKey(JobsKeyPath).Close();
    }

    /// <summary>
    /// Creates a job through Service, asserts it returned Created, and returns the new ID; the
    /// default password matches the one the tests later pass to read or remove it.
    /// </summary>
    long CreateJob(string password = "secret")
    {
        long jobID;
        string rcText;
        Assert.Equal(Created, new Service().CreateReplicationJob(user, password, "proxy1", "ldap1", "users.db", 2, "ou=people,dc=example", out jobID, out rcText));
        return jobID;
    }

    /// <summary>
    /// Writes a completed job's values under the job's key. The single returnData entry uses the
    /// format that UserResponse parses: DN;userStatus, then "||" and a proxy status, then "||" and
    /// domain;agent;status;action groups separated by "|". Here that is one user with status 0,
    /// proxy status 0, and one domain proxy1 on agent ldap1 with status 0 and action 0.
    /// </summary>
    static void FinishJob(long jobID)
    {
        // Opened writable because SetValue follows; the key must already exist or job is null.
        using (RegistryKey job = Registry.LocalMachine.OpenSubKey(JobsKeyPath + @"\" + jobID, true))
        {
            job.SetValue("status", CompletedSuccessfully);
            job.SetValue("statusText", "done");
            job.SetValue("objectCount", 3);
            job.SetValue("objectProgress", 3);
            job.SetValue("returnData", new[] { "ou=people,dc=example;0||0||proxy1;ldap1;0;0" });
        }
    }

    static bool JobExists(long jobID)
    {
        // OpenSubKey returns null when the key is absent, which is what this helper tests for.
        using (RegistryKey job = Registry.LocalMachine.OpenSubKey(JobsKeyPath + @"\" + jobID))
            return job != null;
    }

    [Fact]
    public void CreateReplicationJobStoresJob()
    {
        long jobID = CreateJob();

        using (RegistryKey job = Registry.LocalMachine.OpenSubKey(JobsKeyPath + @"\" + jobID))
        {
            Assert.Equal(user, job.GetValue("authUserDN"));
            // The stored password must carry the {CLDR} prefix and must not contain the plain
            // text.
            string password = (string)job.GetValue("authUserPassword");
            Assert.StartsWith("{CLDR}", password);
            Assert.DoesNotContain("secret", password);
            Assert.Equal("proxy1", job.GetValue("proxy"));
            Assert.Equal("ldap1", job.GetValue("server"));
            Assert.Equal("users.db", job.GetValue("dbFile"));
            Assert.Equal(2, job.GetValue("replicationType"));
            Assert.Equal("ou=people,dc=example", job.GetValue("DN"));
            Assert.Equal(Created, job.GetValue("status"));
        }
    }

    /// <summary>
    /// An empty or unknown proxy, and an unknown server, are each refused with their own code; the
    /// returned text must mention the registry and jobID must stay 0.
    /// </summary>
    [Theory]
    [InlineData("", "ldap1", ErrorProxyNotConfigured)]
    [InlineData("nosuchproxy", "ldap1", ErrorProxyNotConfigured)]
    [InlineData("proxy1", "nosuchserver", ErrorLDAPServerNotConfigured)]
    public void CreateReplicationJobRefusesUnconfiguredProxyOrServer(string proxy, string server, int expected)
    {
        long jobID;
        string rcText;
        Assert.Equal(expected, new Service().CreateReplicationJob(user, "secret", proxy, server, "", 1, "dc=example", out jobID, out rcText));
        Assert.Contains("from Registry", rcText);
        Assert.Equal(0, jobID);
    }

    [Fact]
    public void GetReplicationStatusReturnsFinishedJobsResponse()
    {
        long jobID = CreateJob();
        Service.ReplicationResponse response;
        // Before the job finishes, the status is Created and there is no returnData to parse, so
        // the list of user responses is empty.
        Assert.Equal(Created, new Service().GetReplicationStatus(user, "secret", jobID, out response));
        Assert.Empty(response.userResponses);

        FinishJob(jobID);
        Assert.Equal(CompletedSuccessfully, new Service().GetReplicationStatus(user, "secret", jobID, out response));

        Assert.Equal("done", response.statusText);
        Assert.Equal(3, response.objectCount);
        Assert.Equal(3, response.objectProgress);
        Service.UserResponse userResponse = Assert.Single(response.userResponses);
        Assert.Equal("ou=people,dc=example", userResponse.DN);
        Service.DomainResponse domain = Assert.Single(userResponse.proxyResponse.domainResponses);
        Assert.Equal("proxy1", domain.domainName);
        Assert.Equal("ldap1", domain.agentName);
        // The job stays because AutomaticallyDeleteStatus is 0.
        Assert.True(JobExists(jobID));
    }

    [Fact]
    public void GetReplicationStatusRefusesWrongPasswordAndUnknownJob()
    {
        long jobID = CreateJob();
        Service.ReplicationResponse response;

        Assert.Equal(ErrorJobAuthenticate, new Service().GetReplicationStatus(user, "wrong", jobID, out response));
        // On a failed check, the code is also written into the returned response's status.
        Assert.Equal(ErrorJobAuthenticate, response.status);
        Assert.Equal(ErrorJobNonExistent, new Service().GetReplicationStatus(user, "secret", jobID + 1, out response));
    }

    [Fact]
    public void GetReplicationStatusDeletesFinishedJobWhenConfigured()
    {
        long jobID = CreateJob();
        FinishJob(jobID);
        // Switched on only after the job has finished, so the read below is the one that deletes
        // the job.
        using (RegistryKey web = Registry.LocalMachine.OpenSubKey(Root + @"\WebService", true))
            web.SetValue("AutomaticallyDeleteStatus", 1);

        Service.ReplicationResponse response;
        Assert.Equal(CompletedSuccessfully, new Service().GetReplicationStatus(user, "secret", jobID, out response));

        // The response is still filled from the job even though the job is deleted by the same
        // call.
        Assert.Single(response.userResponses);
        Assert.False(JobExists(jobID));
    }

    [Fact]
    public void RemoveJobStatusDeletesOnlyFinishedJobOfItsUser()
    {
        long jobID = CreateJob();
        string rcText;

        // The order matters: an unfinished job is refused for its state before the password is
        // checked, and after it finishes a wrong password is refused and the job survives; only
        // the right password removes it, returning 0 and empty text.
        Assert.Equal(ErrorWrongJobState, new Service().RemoveJobStatus(user, "secret", jobID, out rcText));
        FinishJob(jobID);
        Assert.Equal(ErrorJobAuthenticate, new Service().RemoveJobStatus(user, "wrong", jobID, out rcText));
        Assert.True(JobExists(jobID));

        Assert.Equal(0, new Service().RemoveJobStatus(user, "secret", jobID, out rcText));
        Assert.Equal("", rcText);
        Assert.False(JobExists(jobID));
    }

    [Fact]
    public void GetJobsForUserListsJobsWithMatchingUserAndPassword()
    {
        // The third job has a different password, so it must be left out of the list.
        long first = CreateJob(), second = CreateJob(), otherPassword = CreateJob("other");
        string statusText;
        long[] jobIDs;

        Assert.Equal(0, new Service().GetJobsForUser(user, "secret", out statusText, out jobIDs));

        // Sorted first because the test does not rely on the order of the returned IDs.
        Array.Sort(jobIDs);
        Assert.Equal(new[] { first, second }, jobIDs);
    }

    [Fact]
    public void UserResponseParsesWithAndWithoutProxyPart()
    {
        // The constructor parses the returnData strings directly, without the registry. The first
        // entry yields userStatus 0, proxy status 1, and two domains (dom1/agent1 with status 2
        // and action 3, then dom2/agent2); the second entry has no "||" part.
        Service.ReplicationResponse response = new Service.ReplicationResponse(CompletedSuccessfully, "", 2, 2,
            new[] { "cn=a;0||1||dom1;agent1;2;3|dom2;agent2;0;1", "cn=b;5" });

        Service.UserResponse withProxy = response.userResponses[0];
        Assert.Equal("cn=a", withProxy.DN);
        Assert.Equal(1, withProxy.proxyResponse.status);
        Assert.Equal(2, withProxy.proxyResponse.domainResponses.Length);
        Assert.Equal("agent2", withProxy.proxyResponse.domainResponses[1].agentName);
        Assert.Equal(2, withProxy.proxyResponse.domainResponses[0].status);
        Assert.Equal(3, withProxy.proxyResponse.domainResponses[0].action);

        Service.UserResponse withoutProxy = response.userResponses[1];
        Assert.Equal("cn=b", withoutProxy.DN);
        Assert.Equal(5, withoutProxy.userStatus);
        // An entry without a proxy part leaves proxyResponse null instead of holding an empty
        // object.
        Assert.Null(withoutProxy.proxyResponse);
    }
}
