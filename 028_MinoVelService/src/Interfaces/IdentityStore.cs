/*
 * Defines the identity store that both authorization attributes use. Sessions are opened from user
 * data or as guests, and each attempt returns a result type with an optional session id;
 * principals are then checked, touched and closed through the other members.
 */
using System;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Services;
using System.Security.Principal;

namespace MinoVel.Service.Interfaces
{
    public enum EAuthenticationResultType
    {
        InternalError,
        WrongLogin,
        UserBlocked,
        Success
    }
    
    public struct AuthenticationResult
    {
        /// <summary>
        /// sessionId defaults to null, so a failure result can be built without a session id.
        /// </summary>
        public AuthenticationResult(EAuthenticationResultType resultType, string sessionId = null)
        {
            this.SessionId = sessionId;
            this.ResultType = resultType;
        }

        public EAuthenticationResultType ResultType { get; private set; }

        public string SessionId { get; private set; }

    }

    public interface IIdentityStore
    {
        IUser GetUser(IPrincipal principal);

        bool CheckAuthentication(IPrincipal user, string request);


        AuthenticationResult OpenSession(UserDTO userData);

        void CloseSession(IPrincipal principal);

        void OnUserAction(IPrincipal principal);

        AuthenticationResult TryOpenGuestSession();
        event EventHandler<Guid> SecurityChanged;

        event EventHandler Ready;
    }
}
