/*
 * Four login choices: sign in, cancel, activated and remembered.
 */
namespace Ixveren.Licensing.Net48.Agent;

public enum LoginChoice
{
    SignIn,
    Cancel,
    Activated,
    Remembered,
}
