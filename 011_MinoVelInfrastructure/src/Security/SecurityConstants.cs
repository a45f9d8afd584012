/*
 * Fixed GUIDs that identify built-in users and groups, such as the system user and the admin,
 * network and guest groups.
 */
using System;

namespace MinoVel.Infrastructure.Security
{
    public static class SecurityConstants
    {
        /// <summary>
        /// These are static readonly rather than const because a Guid cannot be a constant; the
        /// braces around most literals are optional, since the Guid parser accepts the form with
        /// them and the form without, as the network user entry shows.
        /// </summary>
        public static readonly Guid SystemUser = new Guid("{84EA2832-1EE8-4B2D-BCFC-E5A4E4BC81E0}");
        public static readonly Guid CommonGroup = new Guid("{AD126706-26FF-48D6-841E-F564DCA91D24}");
        public static readonly Guid NetworkAdminGroup = new Guid("{F407F29A-DC62-4472-A52F-5526D2C60F07}");
        public static readonly Guid NetworkGroup = new Guid("{349445F0-8BBC-4E97-B2E4-A54420DFFACC}");
        public static readonly Guid OpcUser = new Guid("{81744591-5097-44A3-BE73-29BA9F39E2E8}");
        public static readonly Guid MwNetowrkUser = new Guid("9A033804-12B2-4EE3-911B-84D934E9DEBB");
        public static readonly Guid AdminGroup = new Guid("{FE5A19B1-DDC4-4906-83BE-137D7797C009}");
        public static readonly Guid GuestGroup = new Guid("{517C1A9D-529C-47D4-82BD-25C40E0C7C6A}");
    }
}
