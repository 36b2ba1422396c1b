// Stand-in for the EOS C# SDK core types (Epic.OnlineServices.Handle, ProductUserId, Result, ...): ids are plain strings.
namespace Epic.OnlineServices
{
    public enum Result
    {
        Success = 0,
        InvalidUser = 3,
        AccessDenied = 5,
        InvalidParameters = 10,
        NotConfigured = 14,
        AlreadyConfigured = 15,
        NotImplemented = 16,
        NotFound = 18,
        LimitExceeded = 22,
        DuplicateNotAllowed = 24,
        LobbyNotOwner = 9000
    }

    public enum ComparisonOp
    {
        Equal = 0
    }

    public enum ExternalCredentialType
    {
        DeviceidAccessToken = 10
    }

    /// <summary>
    /// Base of every SDK object. Equality is reference equality unless a subclass says otherwise;
    /// == and != are null-safe and go through Equals.
    /// </summary>
    public class Handle
    {
        public static bool operator ==(Handle lhs, Handle rhs)
        {
            if (ReferenceEquals(lhs, null))
            {
                return ReferenceEquals(rhs, null);
            }
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Handle lhs, Handle rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A user id. The parameterless constructor gives the empty id, which is not null and equals
    /// only other empty ids. Two ids are equal when their strings are.
    /// </summary>
    public sealed class ProductUserId : Handle
    {
        private readonly string m_Id;

        public ProductUserId()
        {
        }

        internal ProductUserId(string id)
        {
            m_Id = id;
        }

        internal string Id
        {
            get { return m_Id; }
        }

        public static ProductUserId FromString(string productUserIdString)
        {
            return string.IsNullOrEmpty(productUserIdString) ? null : new ProductUserId(productUserIdString);
        }

        public Result ToString(out string outBuffer)
        {
            outBuffer = m_Id;
            return m_Id == null ? Result.InvalidParameters : Result.Success;
        }

        public override string ToString()
        {
            return m_Id ?? string.Empty;
        }

        public override bool Equals(object obj)
        {
            ProductUserId other = obj as ProductUserId;
            return !ReferenceEquals(other, null) && other.m_Id == m_Id;
        }

        public override int GetHashCode()
        {
            return m_Id == null ? 0 : m_Id.GetHashCode();
        }
    }
}
