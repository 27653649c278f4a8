namespace Ixveren.Licensing.Ui
{
    /// <summary>One combo-box entry: a remembered account, or the blank "other user".</summary>
    internal sealed class LoginAccountEntry
    {
        /// <summary>
        /// The values are kept as given; nothing checks them, so a null or empty e-mail passes
        /// through.
        /// </summary>
        public LoginAccountEntry(string email, bool remembered)
        {
            Email = email;
            Remembered = remembered;
        }

        public string Email { get; }

        /// <summary>True for a remembered account; false for the blank "other user" entry.</summary>
        public bool Remembered { get; }
    }

    /// <summary>Host-supplied strings of the remembered-accounts login window.</summary>
    internal sealed class LoginAccountTexts
    {
        /// <summary>
        /// Build adds the auto-sign-in checkbox only when this object is supplied, since the
        /// checkbox wording comes from here.
        /// </summary>
        public LoginAccountTexts(string rememberedPassword, string otherUser, string removeAccount, string autoSignIn)
        {
            RememberedPassword = rememberedPassword;
            OtherUser = otherUser;
            RemoveAccount = removeAccount;
            AutoSignIn = autoSignIn;
        }

        /// <summary>The password box caption shown while a remembered entry is selected.</summary>
        public string RememberedPassword { get; }

        /// <summary>The wording of the blank "other user" entry.</summary>
        public string OtherUser { get; }

        /// <summary>The "remove account" link's wording.</summary>
        public string RemoveAccount { get; }

        /// <summary>The "sign me in automatically" checkbox's wording.</summary>
        public string AutoSignIn { get; }
    }
}
