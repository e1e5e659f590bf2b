/*
 * Presents a forum user as IUserInfo by pairing a yaf_User row with its yaf_prov_Membership row.
 * The two rows are linked through ProviderUserKey and UserID. The static helpers turn a clear
 * password into its stored form, following the membership formats: clear text, or a hash with
 * optional salt and selectable encoding, letter case and stripped characters. Rights and group
 * checks return fixed results and do not look at either row.
 */
using System;
using System.Text;
using DynamicObjects;
using EvnoTia;
using StormCMS;
using System.Web.Security;

namespace StormCMS
{
    public class YafUser : ToStringObject, IUserInfo
    {
        DObject obj;
        DObject provider;

        internal static string EncodeString(string clearString, int encFormat, string salt, bool useSalt, bool hashHex, string hashCase, string hashRemoveChars, bool msCompliant)
        {
            string s = string.Empty;
            // encFormat is cast by number to MembershipPasswordFormat: 0 Clear, 1 Hashed, 2
            // Encrypted. Any other number falls to the default branch and is hashed.
            MembershipPasswordFormat format = (MembershipPasswordFormat) Enum.ToObject(typeof(MembershipPasswordFormat), encFormat);
            if (string.IsNullOrEmpty(clearString))
                return string.Empty;

            // An empty salt turns salting off. Encrypted also turns it off, but that format then
            // throws NotSupportedException anyway.
            if (useSalt && string.IsNullOrEmpty(salt))
                useSalt = false;
            if (useSalt && format == MembershipPasswordFormat.Encrypted)
                useSalt = false;

            switch (format)
            {
                case MembershipPasswordFormat.Clear:
                    s = clearString;
                    break;
                case MembershipPasswordFormat.Hashed:
                    s = Hash(clearString, HashType(), salt, useSalt, hashHex, hashCase, hashRemoveChars, msCompliant);
                    break;
                case MembershipPasswordFormat.Encrypted:
                    throw new NotSupportedException();
                default:
                    s = Hash(clearString, HashType(), salt, useSalt, hashHex, hashCase, hashRemoveChars, msCompliant);
                    break;
            }
            return s;
        }

        public static string Hash(string clearString, string hashType, string salt, bool useSalt, bool hashHex, string hashCase, string hashRemoveChars, bool standardComp)
        {
            byte[] buffer;
            // A salted buffer uses UTF-16 password bytes from GeneratePasswordBuffer, while the
            // unsalted path hashes UTF-8 bytes. Because of this, the same password gives different
            // hashes in the two modes.
            if (useSalt)
            {
                buffer = GeneratePasswordBuffer(salt, clearString, standardComp);
            }
            else
            {
                byte[] src = Encoding.UTF8.GetBytes(clearString);
                buffer = new byte[src.Length];
                Buffer.BlockCopy(src, 0, buffer, 0, src.Length);
            }
            byte[] hashedBytes = Hash(buffer, hashType);

            string s;
            if (hashHex)
            {
                s = toHexString(hashedBytes);
            }
            else
            {
                s = Convert.ToBase64String(hashedBytes);
            }

            // "upper" and "lower", in any letter case, change the case of the whole string; any
            // other value leaves it as produced.
            switch (hashCase.ToLower())
            {
                case "upper":
                    s = s.ToUpper();
                    break;
                case "lower":
                    s = s.ToLower();
                    break;
            }
            if (!string.IsNullOrEmpty(hashRemoveChars))
            {
                // Each character is removed wherever it appears. For example, hashRemoveChars "=/"
                // turns base64 "ab/c=" into "abc".
                for (int i = 0; i < hashRemoveChars.Length; i++)
                {
                    s = s.Replace(hashRemoveChars[i].ToString(), string.Empty);
                }
            }
            return s;
        }

        private static byte[] Hash(byte[] clearBytes, string hashType)
        {
            // The algorithm is looked up by name through HashAlgorithm.Create.
            return System.Security.Cryptography.HashAlgorithm.Create(hashType).ComputeHash(clearBytes);
        }

        public static string toHexString(byte[] hashedBytes)
        {
            StringBuilder builder = new StringBuilder((hashedBytes.Length * 2) + 2);
            foreach (byte num in hashedBytes)
            {
                // Each byte becomes two uppercase hex digits, so a 16-byte hash gives 32
                // characters.
                builder.AppendFormat("{0:X2}", num);
            }
            return builder.ToString();
        }

        private static string HashType()
        {
            // Falls back to "MD5" when the membership configuration names no algorithm.
            if (string.IsNullOrEmpty(Membership.HashAlgorithmType))
                return "MD5";
            return Membership.HashAlgorithmType;
        }

        public static byte[] GeneratePasswordBuffer(string salt, string clearString, bool standardComp)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(clearString);
            // The salt must be valid base64, or FromBase64String throws FormatException.
            byte[] src = Convert.FromBase64String(salt);
            byte[] dst = new byte[bytes.Length + src.Length];
            if (standardComp)
            {
                // The standard layout places the decoded salt bytes first, followed by the
                // password bytes.
                Buffer.BlockCopy(src, 0, dst, 0, src.Length);
                Buffer.BlockCopy(bytes, 0, dst, src.Length, bytes.Length);
            }
            else
            {
                Buffer.BlockCopy(bytes, 0, dst, 0, bytes.Length);
                Buffer.BlockCopy(src, 0, dst, bytes.Length - 1, src.Length);
            }
            return dst;
        }

        private static string SqlQuote(string value)
        {
            // Doubles single quotes so the value can sit inside a quoted SQL literal: O'Neil
            // becomes O''Neil. Null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        public YafUser(DObject obj)
        {
            if (obj == null)
                throw new Exception("Object cannot be null.");
            // Both accepted table names are compared without regard to letter case. Either record
            // can be passed in, and the constructor loads the other one, throwing when it is
            // missing.
            if (obj.Name.ToUpper() == "YAF_USER")
            {
                this.obj = obj;
                ISelect result = obj.Binder["yaf_prov_Membership"].Where("UserID='" + SqlQuote(obj["ProviderUserKey"].AsStringN) + "'");
                if (result.Objects.Count == 0)
                    throw new Exception("User not found.");
                provider = result.Objects[0];
            }
            else if (obj.Name.ToLower() == "yaf_prov_membership")
            {
                provider = obj;
                // Only the first matching row is used when several share the key.
                ISelect result = obj.Binder["yaf_User"].Where("ProviderUserKey='" + SqlQuote(obj["UserID"].AsStringN) + "'");
                if (result.Objects.Count == 0)
                    throw new Exception("User not found.");
                this.obj = result.Objects[0];
            }
            else
                throw new Exception(string.Format("Invalid object name '{0}'", obj.Name));
        }

        public string UserName
        {
            get { return provider["Username"].AsStringN; }
        }

        public string FullName
        {
            get { return obj["Name"].AsStringN; }
        }

        public object PrimaryKey
        {
            get { return obj["UserID"].AsInt32Null_1; }
        }

        public string Language
        {
            // Every user reports the same fixed language.
            get { return "cz"; }
        }

        public DObject UserObject
        {
            get { return obj; }
        }

        public IRights GetRights(string target, bool withMembership)
        {
            // Both overloads return a new StormRights, whatever the target or membership flag.
            return new StormRights();
        }

        public IRights GetRights(DObject obj, bool withMembership)
        {
            return new StormRights();
        }

        public bool IsInGroup(string groupname, bool casesensitive)
        {
            // No group membership is ever reported, so group-based checks always fail for this
            // user.
            return false;
        }

        public bool IsInGroups(bool casesensitive, params string[] groups)
        {
            return false;
        }

        string IUserInfo.ToString(string format)
        {
            return base.ToString(format);
        }
    }
}
