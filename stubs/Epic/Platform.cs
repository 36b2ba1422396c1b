// Stand-in for the EOS C# SDK platform, logging, auth, user-info and connect interfaces (Epic.OnlineServices.Platform etc.): device-ID login gives each platform its own random ProductUserId.
using System;

namespace Epic.OnlineServices.Platform
{
    public class InitializeOptions
    {
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
    }

    public class ClientCredentials
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }

    public class Options
    {
        public string ProductId { get; set; }
        public string SandboxId { get; set; }
        public string DeploymentId { get; set; }
        public ClientCredentials ClientCredentials { get; set; }
    }

    /// <summary>
    /// One platform is one online identity. All callbacks and notifications of its interfaces are
    /// delivered from Tick, on the thread that calls it.
    /// </summary>
    public sealed class PlatformInterface : Handle
    {
        private static bool s_Initialized;

        private readonly LocalService m_Service = new LocalService();
        private Auth.AuthInterface m_Auth;
        private UserInfo.UserInfoInterface m_UserInfo;
        private Connect.ConnectInterface m_Connect;
        private Lobby.LobbyInterface m_Lobby;
        private P2P.P2PInterface m_P2P;

        private PlatformInterface()
        {
        }

        public static Result Initialize(InitializeOptions options)
        {
            if (s_Initialized)
            {
                return Result.AlreadyConfigured;
            }
            s_Initialized = true;
            return Result.Success;
        }

        public static PlatformInterface Create(Options options)
        {
            return s_Initialized && options != null ? new PlatformInterface() : null;
        }

        public static Result Shutdown()
        {
            if (!s_Initialized)
            {
                return Result.NotConfigured;
            }
            s_Initialized = false;
            return Result.Success;
        }

        public Auth.AuthInterface GetAuthInterface()
        {
            return m_Auth ?? (m_Auth = new Auth.AuthInterface(m_Service));
        }

        public UserInfo.UserInfoInterface GetUserInfoInterface()
        {
            return m_UserInfo ?? (m_UserInfo = new UserInfo.UserInfoInterface());
        }

        public Connect.ConnectInterface GetConnectInterface()
        {
            return m_Connect ?? (m_Connect = new Connect.ConnectInterface(m_Service));
        }

        public Lobby.LobbyInterface GetLobbyInterface()
        {
            return m_Lobby ?? (m_Lobby = new Lobby.LobbyInterface(m_Service));
        }

        public P2P.P2PInterface GetP2PInterface()
        {
            return m_P2P ?? (m_P2P = new P2P.P2PInterface(m_Service));
        }

        public void Tick()
        {
            m_Service.RunPending();
            if (m_P2P != null)
            {
                m_P2P.Poll();
            }
            if (m_Lobby != null)
            {
                m_Lobby.Poll();
            }
        }

        /// <summary>
        /// Leaves every lobby as Disconnected, closes the P2P socket and removes the user's entry,
        /// as the service would notice when a client goes away.
        /// </summary>
        public void Release()
        {
            if (m_Lobby != null)
            {
                m_Lobby.ReleaseAll();
            }
            m_Service.Release();
        }
    }
}

namespace Epic.OnlineServices.Logging
{
    public enum LogCategory
    {
        AllCategories = 0x7fffffff
    }

    public enum LogLevel
    {
        Warning = 300,
        VeryVerbose = 600
    }

    public class LogMessage
    {
        public LogLevel Level { get; set; }
        public string Message { get; set; }
    }

    public delegate void LogMessageFunc(LogMessage message);

    public static class LoggingInterface
    {
        private static LogMessageFunc s_Callback;
        private static LogLevel s_Level = LogLevel.Warning;

        public static Result SetCallback(LogMessageFunc callback)
        {
            s_Callback = callback;
            return Result.Success;
        }

        public static Result SetLogLevel(LogCategory logCategory, LogLevel logLevel)
        {
            // The category argument is ignored in this stub and one level applies to every
            // message, whereas EOS sets the level for the category given.
            s_Level = logLevel;
            return Result.Success;
        }

        internal static void Write(LogLevel level, string message)
        {
            LogMessageFunc callback = s_Callback;
            if (callback != null && level <= s_Level)
            {
                callback(new LogMessage() { Level = level, Message = message });
            }
        }
    }
}

namespace Epic.OnlineServices.UserInfo
{
    /// <summary>
    /// This stub has no members, unlike the EOS UserInfo interface, which queries and copies
    /// account information.
    /// </summary>
    public sealed class UserInfoInterface : Handle
    {
        internal UserInfoInterface()
        {
        }
    }
}

namespace Epic.OnlineServices.Auth
{
    public enum LoginCredentialType
    {
        AccountPortal = 6
    }

    public class Credentials
    {
        public LoginCredentialType Type { get; set; }
        public string Id { get; set; }
        public string Token { get; set; }
    }

    public class LoginOptions
    {
        public Credentials Credentials { get; set; }
    }

    public class LoginCallbackInfo
    {
        public Result ResultCode { get; set; }
    }

    public delegate void OnLoginCallback(LoginCallbackInfo data);

    /// <summary>
    /// Epic account login needs the account portal, which does not exist here.
    /// </summary>
    public sealed class AuthInterface : Handle
    {
        private readonly LocalService m_Service;

        internal AuthInterface(LocalService service)
        {
            m_Service = service;
        }

        public void Login(LoginOptions options, object clientData, OnLoginCallback completionDelegate)
        {
            m_Service.Post(() => completionDelegate?.Invoke(new LoginCallbackInfo() { ResultCode = Result.NotImplemented }));
        }
    }
}

namespace Epic.OnlineServices.Connect
{
    public class AddNotifyAuthExpirationOptions
    {
    }

    public class AuthExpirationCallbackInfo
    {
    }

    public delegate void OnAuthExpirationCallback(AuthExpirationCallbackInfo data);

    public class CreateDeviceIdOptions
    {
        public string DeviceModel { get; set; }
    }

    public class CreateDeviceIdCallbackInfo
    {
        public Result ResultCode { get; set; }
    }

    public delegate void OnCreateDeviceIdCallback(CreateDeviceIdCallbackInfo data);

    public class Credentials
    {
        public ExternalCredentialType Type { get; set; }
        public string Token { get; set; }
    }

    public class UserLoginInfo
    {
        public string DisplayName { get; set; }
    }

    public class LoginOptions
    {
        public Credentials Credentials { get; set; }
        public UserLoginInfo UserLoginInfo { get; set; }
    }

    public class LoginCallbackInfo
    {
        public Result ResultCode { get; set; }
        public ProductUserId LocalUserId { get; set; }
    }

    public delegate void OnLoginCallback(LoginCallbackInfo data);

    public sealed class ConnectInterface : Handle
    {
        private readonly LocalService m_Service;

        internal ConnectInterface(LocalService service)
        {
            m_Service = service;
        }

        /// <summary>
        /// Tokens never expire here, so the notification never fires.
        /// </summary>
        public ulong AddNotifyAuthExpiration(AddNotifyAuthExpirationOptions options, object clientData, OnAuthExpirationCallback notification)
        {
            return m_Service.NextNotificationId();
        }

        /// <summary>
        /// The first call succeeds; later ones report that the device id already exists.
        /// </summary>
        public void CreateDeviceId(CreateDeviceIdOptions options, object clientData, OnCreateDeviceIdCallback completionDelegate)
        {
            Result result = options == null ? Result.InvalidParameters : Result.Success;
            if (result == Result.Success && m_Service.DeviceIdCreated)
            {
                result = Result.DuplicateNotAllowed;
            }
            m_Service.DeviceIdCreated |= result == Result.Success;
            m_Service.Post(() => completionDelegate?.Invoke(new CreateDeviceIdCallbackInfo() { ResultCode = result }));
        }

        public void Login(LoginOptions options, object clientData, OnLoginCallback completionDelegate)
        {
            Result result = Result.Success;
            ProductUserId userId = null;
            // Only device-ID access tokens are accepted in this stub, and any other credential
            // type gets InvalidParameters, whereas EOS Connect also logs in with tokens from other
            // external identity providers.
            if (options == null || options.Credentials == null || options.Credentials.Type != ExternalCredentialType.DeviceidAccessToken)
            {
                result = Result.InvalidParameters;
            }
            else if (!m_Service.DeviceIdCreated)
            {
                result = Result.NotFound;
            }
            else
            {
                try
                {
                    userId = m_Service.Login(options.UserLoginInfo == null ? null : options.UserLoginInfo.DisplayName);
                }
                catch (Exception e)
                {
                    Logging.LoggingInterface.Write(Logging.LogLevel.Warning, "Connect login failed: " + e.Message);
                    result = Result.InvalidUser;
                }
            }
            m_Service.Post(() => completionDelegate?.Invoke(new LoginCallbackInfo() { ResultCode = result, LocalUserId = userId }));
        }
    }
}
