/*
 * Gives each AccountStatus value a short English message for showing to a user, as an extension
 * method on the enum.
 */
using System;

namespace CyleNia.ZenbeLio
{
    public static class AccountStatusHelper
    {
        public static String English(this AccountStatus accountStatus)
        {
            switch (accountStatus)
            {
                case AccountStatus.AnotherUser:
                    return "Another user had logged in to this account.";
                case AccountStatus.Waiting:
                    return "Please wait.";
                case AccountStatus.BadUserName:
                    return "Bad username.  Please try again.";
                case AccountStatus.Good:
                    return "Good.";
                case AccountStatus.BadPassword:
                    return "Bad password.  Please try again.";
            }
            // Values without a case, including integers cast to the enum, fall through to their
            // ToString text instead of failing.
            return accountStatus.ToString();
        }
    }
}
