using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text;
using System.Security.Cryptography;
using Solbetec;


[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
[WebService(Namespace = "http://ldr.replication.example/")]
public class Service : System.Web.Services.WebService {
    // SOAP Web-Service methods return Status-Codes and use enum type Status:
    // The folloging constant values are stored in the registry
    private enum Status {
        Status_OK                           = 0,
        Status_Created                      = 1,
        Status_WaitAuthenticate             = 2,
        Status_JobEnqueued                  = 3,
        Status_ProxyAttributeRequest        = 4,
        Status_LDAPConnect                  = 5,
        Status_LDAPQuery                    = 6,
        Status_ReplicationInProgress        = 7,
        Status_CompletedSuccessfully        = 256,
        Status_ErrorAuthenticate            = 256 + 1,
        Status_ErrorAccessDenied            = 256 + 2,
        Status_ErrorJobNonExistent          = 256 + 3,
        Status_ErrorJobAuthenticate         = 256 + 4,
        Status_ErrorLDAPConnect             = 256 + 5,
        Status_ErrorLDAPQuery               = 256 + 6,
        Status_ErrorProxyAttributeRequest   = 256 + 7,
        Status_ErrorLDRNotFound             = 256 + 16 + 0,
        Status_ErrorCantAccessRegistry      = 256 + 16 + 1,
        Status_ErrorLDRSNotRunning          = 256 + 16 + 2,
        Status_ErrorCantStartLDR            = 256 + 16 + 3,
        Status_ErrorWrongJobState           = 256 + 16 + 4,
        Status_ErrorProxyNotConfigured      = 256 + 16 + 5,
        Status_ErrorLDAPServerNotConfigured = 256 + 16 + 6,
        Status_Error                        = 256 + 32 + 0
    }

    // Replication requests are encapsulated in ReplicationJob.
    private class ReplicationJob {
        public long ID;
        public string authUserDN;
        public string authUserPassword;
        public int replicationType;
        public string DN;
        public string proxy;
        public string ldapServer;
        public string dbFile;
        public ReplicationResponse replicationResponse;

        // This constructor is used by CreateReplicationJob
        public ReplicationJob(string authUserDN, string authUserPassword, string proxy, string ldapServer, string dbFile, int replicationType, string DN)
            : this(
                DateTime.Now.Ticks,  // WriteJobToRegistry moves on to the next free ID if this one is taken
                authUserDN,
                authUserPassword,
                proxy,
                ldapServer,
                dbFile,
                replicationType,
                DN,
                new ReplicationResponse(
                    (int)Service.Status.Status_Created,
                    "",
                    0,              // objectCount
                    0,              // objectProgress
                    null
                )
            )
        {
        }

        // Used by ReadJobFromRegistry
        public ReplicationJob(long ID, string authUserDN, string authUserPassword, string proxy, string ldapServer, string dbFile, int replicationType, string DN, ReplicationResponse replicationResponse) {
            this.ID = ID;
            this.authUserDN = authUserDN;
            this.authUserPassword = authUserPassword;
            this.replicationType = replicationType;
            this.DN = DN;
            this.proxy = proxy;
            this.ldapServer = ldapServer;
            this.dbFile = dbFile;
            this.replicationResponse = replicationResponse;
        }
    }

    // Represents a ReplicationResponse
    public struct ReplicationResponse {
        public int status;
        public string statusText;
        public UserResponse[] userResponses;
        public int objectCount;
        public int objectProgress;

        // This is the usual constructor
        public ReplicationResponse(int status, string statusText, int objectCount, int objectProgress, string[] returnData) {
            this.status = status;
            this.statusText = statusText;
            this.objectCount = objectCount;
            this.objectProgress = objectProgress;
            if (returnData == null || returnData.Length == 0 || (returnData.Length == 1 && returnData[0].Length == 0)) {
                userResponses = new UserResponse[0];
                return;
            }
            userResponses = new UserResponse[returnData.Length];
            for (int i = 0; i < returnData.Length; i++) {
                userResponses[i] = new UserResponse(returnData[i]);
            }
        }

        public ReplicationResponse Parse(int status, string statusText, int objectCount, int objectProgress, string[] returnData) {
            return new ReplicationResponse(status, statusText, objectCount, objectProgress, returnData);
        }
    }

    // Represents a UserResponse; part of a ReplicationResponse
    public struct UserResponse {
        public string DN;
        public int userStatus;
        public ProxyResponse proxyResponse;

        public UserResponse(string userResponse) {
            string[] userResponses = userResponse.Split(SplitterDoublePipe, StringSplitOptions.RemoveEmptyEntries);
            string[] userFields = userResponses[0].Split(SplitterSemicolon, StringSplitOptions.RemoveEmptyEntries);
            DN = userFields[0];
            userStatus = int.Parse(userFields[1]);
            if (userResponses.Length > 2) {
                proxyResponse = new ProxyResponse(userResponses[1], userResponses[2].Split(SplitterPipe, StringSplitOptions.RemoveEmptyEntries));
            }
            else {
                proxyResponse = null;
            }
        }
    }

    // Represents a ProxyResponse; part of a UserResponse
    public class ProxyResponse {
        public int status;
        public DomainResponse[] domainResponses;

        public ProxyResponse() {
            status = 0;
            domainResponses = new DomainResponse[0];
        }

        public ProxyResponse(string status, string[] domainResponses) {
            this.status = int.Parse(status);
            this.domainResponses = new DomainResponse[domainResponses.Length];
            for (int i = 0; i < domainResponses.Length; i++) {
                this.domainResponses[i] = new DomainResponse(domainResponses[i].Split(SplitterSemicolon, StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }

    // Represents a information of a trusted domain with proxy
    public struct DomainResponse {
        public string domainName;
        public string agentName;
        public int status;
        public int action;

        public DomainResponse(string[] domainResponse) {
            domainName = domainResponse[0];
            agentName = domainResponse[1];
            status = int.Parse(domainResponse[2]);
            action = int.Parse(domainResponse[3]);
        }
    }

    private const string GlobalKeyPath = @"SYSTEM\CurrentControlSet\Services\SolleLia_2006\WebService";
    private const string ReplicatorKeyPath = @"SYSTEM\CurrentControlSet\Services\SolleLia_2006\Replicator";
    private const string ProxiesKeyPath = @"SYSTEM\CurrentControlSet\Services\SolleLia_2006\Replicator\Proxies";
    private const string ServersKeyPath = @"SYSTEM\CurrentControlSet\Services\SolleLia_2006\Replicator\Servers";
    private const string JobsKeyPath = @"SYSTEM\CurrentControlSet\Services\SolleLia_2006\Replicator\Jobs";

    // This mutex is used to synchronize access to the registry.
    // Access to the registry must be serialized because the LDR-Service
    // may try to write the status of a job just as the web-service wants to
    // delete the registry entry of that job. Therefore we are locking
    // the whole registry for some critial sections.
    private const string mutexName = @"Global\SolleLia_JobsRegistryNotify";

    // This key is used by the LDRService to watch for incomming jobs
    RegistryKey RkGlobal;

    // Various log related variables. This logs go into the same file as the LDR-Service
    RegistryKey RkLog;
    LogDispatcher log;

    // Where the LDR-Service writes the results of jobs.
    RegistryKey RkJobs;

    RegistryKey RkProxies,
                RkServers;

    // If something goes wrong, then we write some additional information into the
    // following string:
    string lastStatus = "";

    // Our password encryption key and salt:
    static readonly byte[] SALT = new Byte[16];         // just a blank salt
    static string pkey = "PLACEHOLDER_ENCRYPTION_KEY";
    static string passIdent = "{CLDR}";

    static string[] SplitterDoublePipe = new string[] { "||" };
    static char[] SplitterSemicolon = new char[] { ';' };
    static char[] SplitterPipe = new char[] { '|' };



    // Normal constructor. Nothing special to do here.
    public Service () {
    }

    // ASP.NET disposes the instance after each call: close the keys that OpenRegistry opened.
    protected override void Dispose(bool disposing) {
        if (disposing) {
            foreach (RegistryKey key in new RegistryKey[] { RkLog, RkGlobal, RkJobs, RkProxies, RkServers }) {
                if (key != null) key.Close();
            }
        }
        base.Dispose(disposing);
    }

    // SOAP exported web-service methods:
    // =================================

    // Applications use this method to create a new job. We will return Status_Created.
    // The jobID will be assigned in here, too. All methods return Status codes
    // in the 'status' field of ReplicationResponse.
    [WebMethod]
    public int CreateReplicationJob(string user, string password, string proxy, string ldapServer, string dbFile, int replicationType, string DN, out long jobID, out string rcText)
    {
        rcText = null;
        jobID = 0;

        Status status;

        try {
             password = EncryptPassword(password);

            if ((status = OpenRegAndSetupLogging()) != Status.Status_OK) {
                rcText = lastStatus;
                return (int)status;
            }
            log.send(Log.LogLevel.INFO, "Create job request from user \"{0}\". Proxy: \"{1}\" LDAPServer: \"{2}\" ReplicationType: \"{3}\" DN: \"{4}\"", user, proxy, ldapServer, replicationType, DN);

            if ((status = CheckProxy(proxy)) != Status.Status_OK) {
                rcText = lastStatus;
                return (int)status;
            }

            if ((status = CheckLDAPServer(ldapServer)) != Status.Status_OK) {
                rcText = lastStatus;
                return (int)status;
            }

            ReplicationJob job = new ReplicationJob(user, password, proxy, ldapServer, dbFile, replicationType, DN);

            if ((status = WriteJobToRegistry(job)) != Status.Status_OK) {
                rcText = lastStatus;
                return (int)status;
            }

            log.send(Log.LogLevel.INFO, "Created job {0} for user \"{1}\": ReplicationType: \"{2}\" DN: \"{3}\"", job.ID, job.authUserDN, job.replicationType, job.DN);

            jobID = job.ID;
            return job.replicationResponse.status;
        }
        catch (Exception ex) {
            rcText = ex.Message;
            return (int)Service.Status.Status_Error;
        }
    }

    // Applications may use this method to request the current status of a job. The id
    // of the job was retrieved by calling CreateReplicationJob.
    [WebMethod]
    public int GetReplicationStatus(string user, string password, long jobID, out ReplicationResponse replicationResponse) {
        password = EncryptPassword(password);
        replicationResponse = new ReplicationResponse();

        Status status;
        if ((status = OpenRegAndSetupLogging()) != Status.Status_OK) {
            replicationResponse.status = (int)status;
            replicationResponse.statusText = lastStatus;
            return (int)status;
        }
        log.send(Log.LogLevel.INFO, "User \"{0}\" requested status of job {1}", user, jobID);

        ReplicationJob job;
        if ((status = ReadJobFromRegistry(jobID, user, password, out job)) != Status.Status_OK) {
            replicationResponse.status = (int)status;
            replicationResponse.statusText = lastStatus;
            return (int)status;
        }

        replicationResponse = job.replicationResponse;

        // automatically delete a job after the response has been read, if we are
        // configured this way
        if ((job.replicationResponse.status & (int)Status.Status_CompletedSuccessfully) != 0 &&
                (int)RkGlobal.GetValue("AutomaticallyDeleteStatus", 0) == 1)
        {
            log.send(Log.LogLevel.INFO, "Automatically deleting job {0}", jobID);
            if (RemoveJobFromRegistry(job) != Status.Status_OK) {
                log.send(Log.LogLevel.ERROR, "Could not delete job {0}: {1}", jobID, lastStatus);
            }
        }

        return replicationResponse.status;
    }

    [WebMethod]
    public int RemoveJobStatus(string user, string password, long jobID, out string rcText)
    {
        password = EncryptPassword(password);

        Status status;
        if ((status = OpenRegAndSetupLogging()) != Status.Status_OK) {
            rcText = lastStatus;
            return (int)status;
        }
        log.send(Log.LogLevel.INFO, "User \"{0}\" requested deletion of job {1}", user, jobID);

        ReplicationJob job;
        if ((status = ReadJobFromRegistry(jobID, user, password, out job)) != Status.Status_OK) {
            rcText = lastStatus;
            return (int)status;
        }

        if ((status = RemoveJobFromRegistry(job)) != Status.Status_OK) {
            rcText = lastStatus;
            return (int)status;
        }

        rcText = "";        // return empty string on success
        return (int)Status.Status_OK;
    }

    [WebMethod]
    public int GetJobsForUser(string user, string password, out string statusText, out long[] jobIDs) {
        password = EncryptPassword(password);

        Status status;
        if ((status = OpenRegAndSetupLogging()) != Status.Status_OK) {
            statusText = lastStatus;
            jobIDs = null;
            return (int)status;
        }

        log.send(Log.LogLevel.INFO, "User \"{0}\" requested list of jobs", user);

        status = GetUserJobs(user, password, out jobIDs);
        statusText = lastStatus;

        return (int)status;
    }

    // Reports the state of the LDR-Service; always OK.
    private int CheckLDRServiceState() {
        return (int)Status.Status_OK;
    }

    // Returns whether that proxy exists in the registry
    private Service.Status CheckProxy(string proxy) {
        RegistryKey proxyKey = RkProxies.OpenSubKey(proxy);
        bool hasProxy = proxyKey != null;
        if (hasProxy) proxyKey.Close();
        if (!hasProxy || proxy.Length == 0) {
            log.send(Log.LogLevel.ERROR, "Proxy \"{0}\" not defined in registry", proxy);
            lastStatus = "Couldn't read Proxy \"" + proxy + "\" from Registry.";
            return Status.Status_ErrorProxyNotConfigured;
        }
        return Status.Status_OK;
    }

    // Returns whether that ldapServer exists in the registry
    private Service.Status CheckLDAPServer(string ldapServer) {
        RegistryKey serverKey = RkServers.OpenSubKey(ldapServer);
        bool hasLDAPServer = serverKey != null;
        if (hasLDAPServer) serverKey.Close();
        if (!hasLDAPServer || ldapServer.Length == 0) {
            log.send(Log.LogLevel.ERROR, "LDAP server \"{0}\" is not defined in registry.", ldapServer);
            lastStatus = "Couldn't read LDAPServer \"" + ldapServer + "\" from Registry.";
            return Status.Status_ErrorLDAPServerNotConfigured;
        }
        return Status.Status_OK;
    }

    // Setup the log dispatcher based upon the settings from the registry.
    // We log into the same file as the LDR-Service.
    private Service.Status SetupLogging () {
        // Setup logging only of we didn't already happened and only once.
        try {
            // must not setup logging twice
            if (log == null) {
                log = new LogDispatcher();

                string logFilename = (string)RkLog.GetValue("logFilename", "LDRSOAPInterface.log");
                int logLevelNr = (int)RkLog.GetValue("logLevel", 5);
                Log logFile = new LogToFile(logFilename);
                logFile.UseHRDateTime = false;
                logFile.logLevel = (Log.LogLevel)logLevelNr;
                log.logs.Add(logFile);

                log.send(Log.LogLevel.INFO, "Logging initialised. logFilename: \"{0}\" logLevel: {1}", logFilename, logFile.logLevel);
            }

            return Service.Status.Status_OK;
        } catch (Exception ex) {
            lastStatus = "Error setting up logging: " + ex.Message;
            return Status.Status_Error;
        }
    }

    // Setup registry access
    // Opens the Registry Keys which we will use later on.
    private Service.Status OpenRegistry() {
        if (RkGlobal != null && RkJobs != null) return Status.Status_OK;

        try {
            RkGlobal = Registry.LocalMachine.OpenSubKey(GlobalKeyPath);
            RkJobs = Registry.LocalMachine.OpenSubKey(JobsKeyPath, true);
            RkProxies = Registry.LocalMachine.OpenSubKey(ProxiesKeyPath);
            RkServers = Registry.LocalMachine.OpenSubKey(ServersKeyPath);

            if (RkGlobal == null) {
                lastStatus = "Can't access " + GlobalKeyPath;
                return Status.Status_ErrorCantAccessRegistry;
            }

            RkLog = RkGlobal.OpenSubKey("log");
            if (RkLog == null) {
                lastStatus = "Can't access " + GlobalKeyPath + "\\log";
                return Status.Status_ErrorCantAccessRegistry;
            }

            if (RkJobs == null) {
                lastStatus = "Can't access " + JobsKeyPath;
                return Status.Status_ErrorCantAccessRegistry;
            }

            if (RkProxies == null) {
                lastStatus = "Can't access " + ProxiesKeyPath;
                return Status.Status_ErrorCantAccessRegistry;
            }

            if (RkServers == null) {
                lastStatus = "Can't access " + ServersKeyPath;
                return Status.Status_ErrorCantAccessRegistry;
            }

            return Status.Status_OK;
        }
        catch (AccessViolationException exAV) {
            lastStatus = exAV.Message;
        }
        catch (Exception ex) {
            lastStatus = ex.Message;
        }

        return Status.Status_ErrorCantAccessRegistry;   // general error
    }

    // Gets the settings from registry and parses the current status of a job into a ReplicationJob object
    private Service.Status ReadJobFromRegistry(long ID, string user, string password, out ReplicationJob job) {
        job = null;

        try {
            RegistryKey RkJob = RkJobs.OpenSubKey(ID.ToString());
            if (RkJob == null) {
                log.send(Log.LogLevel.INFO, "Job {0} not found", ID);
                return Status.Status_ErrorJobNonExistent;
            }

            string[] Response = new String[0];      // blank array

            // authenticate against the stored user and password
            string authUserDN = (string)RkJob.GetValue("authUserDN", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            string authUserPassword = (string)RkJob.GetValue("authUserPassword", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (authUserDN != user || authUserPassword != password) {
                job = null;
                RkJob.Close();
                log.send(Log.LogLevel.INFO, "User \"{0}\" auth for job \"{1}\": Failed. Wrong username or password.", user, ID);
                lastStatus = "Wrong username or password for that job.";
                return Status.Status_ErrorJobAuthenticate;
            }
            log.send(Log.LogLevel.INFO, "User \"{0}\" auth for job \"{1}\": OK", user, ID);

            int replicationType = (int)RkJob.GetValue("replicationType", 0, RegistryValueOptions.DoNotExpandEnvironmentNames);
            string DN = (string)RkJob.GetValue("DN", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            string proxy = (string)RkJob.GetValue("proxy", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            string server = (string)RkJob.GetValue("server", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            string dbFile = (string)RkJob.GetValue("dbFile", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            int status = (int)RkJob.GetValue("status", 0, RegistryValueOptions.DoNotExpandEnvironmentNames);
            string statusText = (string)RkJob.GetValue("statusText", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            int objectCount = (int)RkJob.GetValue("objectCount", 0, RegistryValueOptions.DoNotExpandEnvironmentNames);
            int objectProgress = (int)RkJob.GetValue("objectProgress", 0, RegistryValueOptions.DoNotExpandEnvironmentNames);
            log.send(Log.LogLevel.INFO, "Job {0} status: \"{1}\"", ID, ((Status)status).ToString().Replace("Status.Status_",""));

            if (status == (int)Status.Status_CompletedSuccessfully) {
                log.send(Log.LogLevel.INFO, "Retrieving returnData of {0}", ID);
                Response = (string[])RkJob.GetValue("returnData", new String[0], RegistryValueOptions.DoNotExpandEnvironmentNames); // get up to date status report
            }
            RkJob.Close();

            job = new ReplicationJob(ID, user, password, proxy, server, dbFile, replicationType, DN,        // fill ReplicationJob part of ReplicationJob
                                     new ReplicationResponse(status, statusText, objectCount, objectProgress, Response));

            return Service.Status.Status_OK;
        } catch (Exception ex) {
            log.send(Log.LogLevel.ERROR, "Error: {0}", ex.Message);
            lastStatus = ex.Message;
            return Status.Status_Error;
        }
    }

    // Enumerates all job ids which belong to a particular user (by thier auth dn and password)
    private Service.Status GetUserJobs(string user, string password, out long[] jobIDs) {
        jobIDs = new long[0];

        try {
            string[] jobKeyNames = RkJobs.GetSubKeyNames();
            List<long> userJobs = new List<long>();

            foreach (string jobKeyName in jobKeyNames) {
                RegistryKey job = RkJobs.OpenSubKey(jobKeyName);
                if (job == null) continue;      // deleted since the names were read

                // authenticate against the stored user and password; a key that is no job ID is skipped
                string authUserDN = (string)job.GetValue("authUserDN", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                string authUserPassword = (string)job.GetValue("authUserPassword", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                long jobID;
                if (user == authUserDN && password == authUserPassword && Int64.TryParse(jobKeyName, out jobID)) {
                    userJobs.Add(jobID);
                }
                job.Close();
            }

            jobIDs = userJobs.ToArray();
            log.send(Log.LogLevel.INFO, "Returning {0} jobs for user {1}", userJobs.Count, user);
            return Service.Status.Status_OK;
        }
        catch (Exception ex) {
            log.send(Log.LogLevel.ERROR, "Error: {0}", ex.Message);
            lastStatus = ex.Message;
            return Service.Status.Status_Error;
        }
    }

    // Gets the systemwide LDRSOAPService Mutex which synchronizes access to the sub keys and values of the Jobs key.
    private Mutex GetLDRSOAPServiceRegMutex() {
        try {
            Mutex mux = new Mutex(false, mutexName);
            return mux;
        }
        catch (Exception ex) {
            log.send(Log.LogLevel.ERROR, "Error: {0}", ex.Message);
            return null;
        }
    }

    // Writes a new job to the registry
    private Service.Status WriteJobToRegistry(ReplicationJob job) {
        try {
            Mutex mux = GetLDRSOAPServiceRegMutex();

            try {
                mux.WaitOne();      // wait for other threads in our process
            }
            catch (AbandonedMutexException ex) {
                log.send(Log.LogLevel.WARNING, "The Mutex was abandoned: {0}", ex.Message);
            }

            try {
                // A job created within the same clock tick takes the next free ID instead of
                // overwriting the job that is filed under it.
                RegistryKey RkJob;
                while ((RkJob = RkJobs.OpenSubKey(job.ID.ToString())) != null) {
                    RkJob.Close();
                    job.ID++;
                }
                RkJob = RkJobs.CreateSubKey(job.ID.ToString());

                RkJob.SetValue("authUserDN", job.authUserDN);
                RkJob.SetValue("authUserPassword", job.authUserPassword);
                RkJob.SetValue("replicationType", job.replicationType);
                RkJob.SetValue("DN", job.DN);
                RkJob.SetValue("proxy", job.proxy);
                RkJob.SetValue("server", job.ldapServer);
                RkJob.SetValue("dbFile", job.dbFile);
                RkJob.SetValue("status", job.replicationResponse.status);
                RkJob.SetValue("statusText", job.replicationResponse.statusText);

                RkJob.Close();

                log.send(Log.LogLevel.INFO, "Job {0} written to registry", job.ID);
                return Service.Status.Status_OK;
            }
            catch (Exception ex)
            {
                log.send(Log.LogLevel.ERROR, "Error: {0}", ex.Message);
                lastStatus = ex.Message;
                return Status.Status_Error;
            }
            finally {
                mux.ReleaseMutex();
                mux.Close();
            }

        }
        catch (Exception ex) {
            log.send(Log.LogLevel.ERROR, "Error: {0}", ex.Message);
            lastStatus = ex.Message;
            return Status.Status_Error;
        }
    }

    // Removes a job from the registry
    private Service.Status RemoveJobFromRegistry(ReplicationJob job) {
        try {
            Mutex mux = GetLDRSOAPServiceRegMutex();

            try {
                mux.WaitOne();      // wait for other threads in our process
            }
            catch (AbandonedMutexException ex) {
                log.send(Log.LogLevel.WARNING, "The Mutex was abandoned: {0}", ex.Message);
            }

            try {
                // Only remove if job isn't beeing processed
                if ((job.replicationResponse.status & (int)Status.Status_CompletedSuccessfully) == (int)Status.Status_CompletedSuccessfully) {
                    RkJobs.DeleteSubKey(job.ID.ToString());
                    log.send(Log.LogLevel.INFO, "Job {0} removed from registry", job.ID);
                    return Service.Status.Status_OK;
                }
                else {
                    log.send(Log.LogLevel.INFO, "Can't remove job {0} in cause of its current state: {1}", job.ID, ((Status)job.replicationResponse.status).ToString().Replace("Status.Status_", ""));
                    lastStatus = "Can't remove job.";
                    return Service.Status.Status_ErrorWrongJobState;
                }
            } catch (Exception ex) {
                log.send(Log.LogLevel.ERROR, "Error: {0}", ex.Message);
                lastStatus = ex.Message;
                return Status.Status_Error;
            } finally {
                mux.ReleaseMutex();
                mux.Close();
            }

        }
        catch (Exception ex)
        {
            log.send(Log.LogLevel.ERROR, "Error: {0}", ex.Message);
            lastStatus = ex.Message;
            return Status.Status_Error;
        }
    }

    // encrypt a password with Rijndael algo. using 256 bits key based upon a secret password
    private static string Encrypt (string plaintext, string password) {
        ASCIIEncoding txtEncoding = new ASCIIEncoding();
        Byte[] txtBytes = txtEncoding.GetBytes(plaintext);
        Byte[] txtBytes32 = new Byte[32];       // always ensure data is 32 chars long, could be other values if you change
        txtBytes.CopyTo(txtBytes32, 0);         // block size of Rijndael. see below
        ASCIIEncoding pswEncoding = new ASCIIEncoding();
        Byte[] pswBytes = pswEncoding.GetBytes(password);
        Byte[] pswBytes32 = new Byte[32];
        pswBytes.CopyTo(pswBytes32, 0);

        MemoryStream ms = null;
        CryptoStream cs = null;
        Rijndael rmCrypto = Rijndael.Create();
        rmCrypto.Mode = CipherMode.CBC;
        rmCrypto.Key = pswBytes32;
        rmCrypto.IV = SALT;                     // Initialization Vector SALT
        rmCrypto.Padding = PaddingMode.Zeros;   // no smarty padding allowed, we require each chunk to have 256 bits
        // PaddingMode.Zeros if chunked data is not exactly 32 characters. /Blocksize / (1 byte = 8 bits * 32 chars = 256 bits)
        rmCrypto.BlockSize = 128;               // LDR is unable to read
                                                // the password except the full 32 character string (LDAP_STRONG_AUTH_REQUIRED).
        ms = new MemoryStream();
        cs = new CryptoStream(ms, rmCrypto.CreateEncryptor(), CryptoStreamMode.Write);
        cs.Write(txtBytes32, 0, txtBytes32.Length);
        cs.Close();
        
        return Convert.ToBase64String(ms.ToArray());
    }

    // Encrypts with Rijndael; data and key length is a multiple of 32 bytes based upon the key size
    private static string Encrypt2(string plaintext, string password) {
        int size = 32;
        for (; size <= password.Length; size += 32) ;   // find out minimum size which is required for a string of given length: 32, 64, 96, 128 etc.
            
        ASCIIEncoding txtEncoding = new ASCIIEncoding();
        Byte[] txtBytes = txtEncoding.GetBytes(plaintext);
        Byte[] txtBytesMaxLen = new Byte[Math.Max(size, (txtBytes.Length + 31) / 32 * 32)];   // pad data to the computed size, or a longer text to its next multiple of 32
        txtBytes.CopyTo(txtBytesMaxLen, 0);
        ASCIIEncoding pswEncoding = new ASCIIEncoding();
        Byte[] pswBytes = pswEncoding.GetBytes(password);
        Byte[] pswBytes32 = new Byte[size];
        pswBytes.CopyTo(pswBytes32, 0);

        MemoryStream ms = null;
        CryptoStream cs = null;
        Rijndael rmCrypto = Rijndael.Create();
        rmCrypto.Mode = CipherMode.CBC;
        rmCrypto.Key = pswBytes32;
        rmCrypto.IV = SALT;                     // Initialization Vector SALT
        rmCrypto.Padding = PaddingMode.Zeros;   // no smarty padding allowed, we require each chunk to have 256 bits
        // PaddingMode.Zeros if chunked data is not exactly 32 characters. /Blocksize / (1 byte = 8 bits * 32 chars = 256 bits)
        rmCrypto.BlockSize = 128;               // LDR is unable to read
                                                // the password except the full 32 character string (LDAP_STRONG_AUTH_REQUIRED).
        ms = new MemoryStream();
        cs = new CryptoStream(ms, rmCrypto.CreateEncryptor(), CryptoStreamMode.Write);
        cs.Write(txtBytesMaxLen, 0, txtBytesMaxLen.Length);
        cs.Close();
        
        return Convert.ToBase64String(ms.ToArray());
    }

    // Internal helper function to encrypt the user given password with our
    // built in key. So we can send the password plaintext over the wire.
    // IIS folder (wwwroot) were the web-service is installed should be ACL protected that
    // no one (except system administrators surely) can read the password back.
    private string EncryptPassword(string password) {

        // Just user our (hardcoded) key to encrypt the password and prepend
        // our identifier string which is used by the LDR-Service to remove
        // the key from the decrypted password and forward plaintext password to
        // LDAP server:
        return passIdent + Encrypt2(password, pkey);
    }

    // Combine OpeningRegistry and SetupLogging
    private Service.Status OpenRegAndSetupLogging() {
        // setup registry access
        Status status;
        if ((status = OpenRegistry()) != Status.Status_OK) return status;

        // setup logging
        if ((status = SetupLogging()) != Status.Status_OK) return status;

        return Status.Status_OK;
    }
}
