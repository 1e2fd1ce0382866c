using System.Linq;

namespace Zalmevan.ActiveDirectory.Operations.Helper
{
    public class AdObjectFlagAttributes
    {
        /// <summary>
        /// The values are bit masks for systemFlags. Test them with bitwise AND, since several can
        /// be set together. The uint base is needed because CannotDelete uses the top bit.
        /// </summary>
        public enum SystemFlags : uint                                                   
        {
            CannotDelete = 0x80000000,                //the system object cannot be deleted.           
            CannotRenamed = 0x08000000,              //the system attribute definition cannot be renamed.          
            CannotRemoved = 0x04000000,              //the system attribute definition cannot be deleted.              
            ConfigAllowRename = 0x40000000,          //Indicates that this object can be renamed using the LDAP Modify DNoperation.             
            ConfigAllowMove = 0x20000000,            //Indicates that the object represented by this class can be directly moved using LDAP Modify DN, even if its child objects are not all leaf objects.            
            ConfigAllowLimited = 0x10000000,         //class objects represented have limitations on what they can contain.            
            DisallowMoveOnDelete = 0x02000000,       //the object cannot be moved to the Deleted Objects container or a subcontainer of it by using the LDAPModify DN                
            AttrIsRdn = 0x00000020,
            SchemaBaseObject = 0x00000010,
            AttrIsOperational = 0x00000008,
            AttrIsConstructed = 0x00000004,
            ReqPartialSetMember = 0x00000002,        //included in partial replicas            
            AttrNotReplicated = 0x00000001,          //cannot be written to the replica during replication.            
        }

        /// <summary>
        /// These are bit masks for userAccountControl. A value combines several flags, so check
        /// each one with a bitwise AND rather than equality.
        /// </summary>
        public enum UserAccountControl : uint
        {
            Script = 0x00000001,           //Run the login script.            
            AccountDisabled = 0x00000002,   //Account is Disabled            
            HomeDirRequired = 0x00000008,  //Home directory is required.            
            PasswDnotReqd = 0x00000020,  //No password is required.            
            EncryptedTextPasswordAllowed = 0x00000080,   //The user can send an encrypted password.            
            TempDuplicateAccount = 0x00000100,   //The object corresponds to a user account created in a domain other than this one, such as a Windows NT 4.0 account.            
            NormalAccount = 0x00000200, //Enabled user account.            
            InterDomainTrustAccount = 0x00000800,  //Trust account for a system domain that trusts other domains.            
            /// <summary>
            /// The account type is told apart by which of the trust-account bits is set.
            /// </summary>
            WorkstationTrustAccount = 0x00001000,   //Workstation or server account on Windows NT 4.0, Windows 2000, Windows XP, Windows Server 2003 or Windows Server 2008. To identify the specific server type, refer to the ServerTrustAccount and WorkstationTrustAccount flags.            
            ServerTrustAccount = 0x00002000,    //Windows NT 4.0, Windows 2000 or Windows Server 2003 domain controller account.            
            DontExpirePassword = 0x00010000,    //Disables password aging. Do not expire the user password.            
            mnsLogonAccount = 0x00020000,   //Account is a Microsoft Network Server logon account.            
            SmartCardRequired = 0x00040000,     //Requires a smart card for interactive logon.            
            TrustedForDelegation = 0x00080000,  //Set this flag to enable Kerberos delegation.            
            NotDelegated = 0x00100000,  //Account cannot be delegated. Do not delegate the user account.            
            UseDesKeyOnly = 0x00200000, //This flag does not work. To enable DES encryption, use theProtocolOptions.TryDesEncryptionOnOutgoingMessages andProtocolOptions.TryDesEncryptionOnIncomingMessages propertiesin the AuthenticationOptions class. Only use this flag forsecurity principals that use Kerberos.         
            DontReqPreAuth = 0x00400000,  //This account does not require Kerberos pre-authentication forlogon.           
            TrustedToAuthForDelegation = 0x01000000,    //Allow delegation service for CIFS SPNS of attacched computers.
        }

        /// <summary>
        /// These are bit masks for msDS-SupportedEncryptionTypes. Several types are usually set
        /// together, so read them with bitwise AND.
        /// </summary>
        public enum msDS_SupportedEncryptionTypes : uint
        {
            DES_CBC_CRC = 0x00000001,       //DES_CBC_CRC
            DES_CBC_MD5 = 0x00000002,       //DES_CBC_MD5
            RC4 = 0x00000004,               //RC4
            AES_128 = 0x00000008,           //AES 128 BIT
            AES_256 = 0x00000010            //AES 256 BIT
        }

        /// <summary>
        /// These are bit masks for the computed account-control attribute. The directory derives it
        /// rather than storing it, so it is read, not written.
        /// </summary>
        public enum msDS_User_Account_Control_Computed : uint
        {
            /// <summary>
            /// The value 0x10 overlaps no UserAccountControl member, but the two enums describe
            /// different attributes and must not be combined.
            /// </summary>
            AccountLockedOut = 0x00000010,       //Account is a locked account 
            PasswordExpired = 0x00800000,        //Password is expired 
            PartialSecretsAccount = 0x04000000,  //Account is read-only domain controller (RODC) account 
            UseAesKeys = 0x08000000,             //Account is using AES Keys
        }

        /// <summary>
        /// These are bit masks for trustAttributes. A trust usually carries several at once, so
        /// test each one with bitwise AND.
        /// </summary>
        public enum trustAttributes : uint
        {
            NonTransitive = 0x00000001,              //0x1 => Trust is non-transitive.
            UplevelOnly = 0x00000002,                //0x2 => (W2K) Trust relationship from a clientthat operates Windows 2000 onward.
            QuaratinedDomain = 0x00000004,           //0x4 => Quarantined: The trusted domain cannotinsert SIDs from other trusted domains.
            ForestTransitive = 0x00000008,           //0x8 => Forest Transitive: The instance of thisobject is the TLN object at the root of a trustedforest, or it represents a domain that isexplicitly trusted in a forest trustrelationship. The KDC uses this bit to locate alist of forest trusts to add to thesynthesized TLN when the Microsoft ActiveDirectory Domain Services (AD DS) hierarchycloses.
            CrossOrganization = 0x00000010,           //0x10 => Cross organization trust betweenMicrosoft enterprises.
            WithinForest = 0x00000020,               //0x20 => Trust within forest.
            TreatAsExternal = 0x00000040,            //0x40 => Set the trust as an external trust. TheKDC does not synthesize TLN requests to such atrusted domain.
            RC4Encryption = 0x00000080,              //0x80 => Sets support for RC4-HMAC encryption.
            UsesAesKeys = 0x00000100,                //The KDC sets ENCTYPE_AES128_CTS_HMAC_SHA1_96and ENCTYPE_AES256_CTS_HMAC_SHA1_96 in thesupported encryption type field of the account.
            CrossOrganizationNoTGTDelegation = 0x200, // CrossOrganizationNoTGTDelegation
            PIMTrust = 0x400,                         // 0x400 => Represents an administrative trust between a tenant forest and an Priviledge Access Management (PAM) forest with a containment relationship between its security principals.
            CrossOrganizationEnableTGTDelegation = 0x800,// CrossOrganizationEnableTGTDelegation
            DisableAuthTargetValidation = 0x1000,        // DisableAuthTargetValidation
        }
    }
}
