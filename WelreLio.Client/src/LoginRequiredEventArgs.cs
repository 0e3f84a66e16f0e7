/*
 * Event data that holds the Account needing a login, which cannot be changed after construction.
 */
using System;
using WelreLio.Client.Model;

namespace WelreLio.Client;
 
public class LoginRequiredEventArgs : EventArgs
{
    public Account Account { get; }

    public LoginRequiredEventArgs(Account account)
    {
        Account = account;
    }
}
