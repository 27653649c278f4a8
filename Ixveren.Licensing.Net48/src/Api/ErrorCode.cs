using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace Ixveren.Licensing.Net48.Api;

[GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public enum ErrorCode
{
    [EnumMember(Value = "invalid_credentials")]
    Invalid_credentials = 0,

    [EnumMember(Value = "too_many_requests")]
    Too_many_requests = 1,

    [EnumMember(Value = "licence_not_found")]
    Licence_not_found = 2,

    [EnumMember(Value = "licence_expired")]
    Licence_expired = 3,

    [EnumMember(Value = "licence_revoked")]
    Licence_revoked = 4,

    [EnumMember(Value = "licence_exists_for_edition")]
    Licence_exists_for_edition = 5,

    [EnumMember(Value = "session_unknown")]
    Session_unknown = 6,

    [EnumMember(Value = "session_superseded")]
    Session_superseded = 7,

    [EnumMember(Value = "stored_login_invalid")]
    Stored_login_invalid = 8,

    [EnumMember(Value = "licence_offline")]
    Licence_offline = 9,

    [EnumMember(Value = "offline_already_active")]
    Offline_already_active = 10,

    [EnumMember(Value = "offline_unknown")]
    Offline_unknown = 11,

    [EnumMember(Value = "days_out_of_range")]
    Days_out_of_range = 12,

    [EnumMember(Value = "demo_not_allowed")]
    Demo_not_allowed = 13,

    [EnumMember(Value = "institutional_offline_admin_only")]
    Institutional_offline_admin_only = 14,

    [EnumMember(Value = "password_admin_only")]
    Password_admin_only = 15,

    [EnumMember(Value = "machine_code_mismatch")]
    Machine_code_mismatch = 16,

    [EnumMember(Value = "valid_to_out_of_range")]
    Valid_to_out_of_range = 17,

    [EnumMember(Value = "offline_not_active")]
    Offline_not_active = 18,

    [EnumMember(Value = "totp_required")]
    Totp_required = 19,

    [EnumMember(Value = "totp_invalid")]
    Totp_invalid = 20,

    [EnumMember(Value = "totp_not_pending")]
    Totp_not_pending = 21,

    [EnumMember(Value = "totp_already_enabled")]
    Totp_already_enabled = 22,

    [EnumMember(Value = "totp_not_enabled")]
    Totp_not_enabled = 23,

    [EnumMember(Value = "totp_setup_missing")]
    Totp_setup_missing = 24,

    [EnumMember(Value = "totp_required_for_admin")]
    Totp_required_for_admin = 25,

    [EnumMember(Value = "locked_out")]
    Locked_out = 26,

    [EnumMember(Value = "not_signed_in")]
    Not_signed_in = 27,

    [EnumMember(Value = "admin_required")]
    Admin_required = 28,

    [EnumMember(Value = "antiforgery_invalid")]
    Antiforgery_invalid = 29,

    [EnumMember(Value = "moderator_required")]
    Moderator_required = 30,

    [EnumMember(Value = "last_moderator")]
    Last_moderator = 31,

    [EnumMember(Value = "password_too_weak")]
    Password_too_weak = 32,

    [EnumMember(Value = "not_master")]
    Not_master = 33,

    [EnumMember(Value = "upgrade_required")]
    Upgrade_required = 34,

    [EnumMember(Value = "admin_unavailable_during_failover")]
    Admin_unavailable_during_failover = 35,

    [EnumMember(Value = "validation_failed")]
    Validation_failed = 36,

    [EnumMember(Value = "not_found")]
    Not_found = 37,

    [EnumMember(Value = "internal_error")]
    Internal_error = 38,

    [EnumMember(Value = "conflict")]
    Conflict = 39,

    [EnumMember(Value = "precondition_required")]
    Precondition_required = 40,

    [EnumMember(Value = "confirmation_mismatch")]
    Confirmation_mismatch = 41,

    [EnumMember(Value = "not_deletable")]
    Not_deletable = 42,

    [EnumMember(Value = "holder_exists")]
    Holder_exists = 43,

    [EnumMember(Value = "licence_exists")]
    Licence_exists = 44,

    [EnumMember(Value = "licence_perpetual")]
    Licence_perpetual = 45,

    [EnumMember(Value = "licence_not_active")]
    Licence_not_active = 46,

    [EnumMember(Value = "renewal_not_pending")]
    Renewal_not_pending = 47,

    [EnumMember(Value = "renewal_holder_ambiguous")]
    Renewal_holder_ambiguous = 48,

    [EnumMember(Value = "preview_expired")]
    Preview_expired = 49,

    [EnumMember(Value = "template_read_only")]
    Template_read_only = 50,

    [EnumMember(Value = "opt_out_token_invalid")]
    Opt_out_token_invalid = 51,

    [EnumMember(Value = "password_change_required")]
    Password_change_required = 52,

    [EnumMember(Value = "not_in_scope")]
    Not_in_scope = 53,

    [EnumMember(Value = "renewal_pending")]
    Renewal_pending = 54,

    [EnumMember(Value = "request_not_pending")]
    Request_not_pending = 55,

    [EnumMember(Value = "member_exists")]
    Member_exists = 56,

    [EnumMember(Value = "not_synthetic")]
    Not_synthetic = 57,

    [EnumMember(Value = "same_person")]
    Same_person = 58,

    [EnumMember(Value = "pool_exists")]
    Pool_exists = 59,

    [EnumMember(Value = "pool_expired")]
    Pool_expired = 60,

    [EnumMember(Value = "pool_licence_assigned")]
    Pool_licence_assigned = 61,

    [EnumMember(Value = "pool_moderator_required")]
    Pool_moderator_required = 62,

    [EnumMember(Value = "reset_token_invalid")]
    Reset_token_invalid = 63,

    [EnumMember(Value = "sender_not_verified")]
    Sender_not_verified = 64,

    [EnumMember(Value = "sender_check_failed")]
    Sender_check_failed = 65,

    [EnumMember(Value = "own_two_factor_reset")]
    Own_two_factor_reset = 66,

    [EnumMember(Value = "password_too_long_for_legacy")]
    Password_too_long_for_legacy = 67,

    [EnumMember(Value = "dongle_unknown")]
    Dongle_unknown = 68,

    [EnumMember(Value = "dongle_transferred")]
    Dongle_transferred = 69,
}
