/*
 * Fixed string constants shared by the UI: icon glyph characters, a text weight enum, and the keys
 * that tie tab buttons to the screens asking for them. Shell passes an Icons value to Ui.Icon for
 * every tab and menu item. It also passes a NavKeys value both when registering a tab and when
 * Mount marks the active one, so both sides must use the same constant.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>Symbols from the Segoe MDL2 font.</summary>
    public static class Icons
    {
        /// <summary>
        /// Each value is one character from Unicode's private-use range, so it has meaning only in
        /// the icon font that the element's style applies.
        /// </summary>
        public const string Home = "\uE80F";
        public const string Box = "\uE7B8";
        public const string Cart = "\uE7BF";
        public const string People = "\uE716";
        public const string Person = "\uE77B";
        public const string Mail = "\uE715";
        public const string Settings = "\uE713";
        public const string Warning = "\uE7BA";
        public const string Info = "\uE946";
        public const string Clock = "\uE823";
        public const string Add = "\uE710";
        public const string Search = "\uE721";
        public const string Print = "\uE749";
        public const string Check = "\uE73E";
        public const string Close = "\uE711";
        public const string ChevronDown = "\uE70D";
        public const string ChevronRight = "\uE76C";
        public const string Back = "\uE72B";
        public const string Pin = "\uE707";
        public const string Upload = "\uE898";
        public const string Download = "\uE896";
        public const string Delete = "\uE74D";
        public const string Edit = "\uE70F";
        public const string Refresh = "\uE72C";
        public const string Calendar = "\uE787";
        public const string Phone = "\uE717";
        public const string Document = "\uE8A5";
        public const string Card = "\uE8C7";
        public const string Shop = "\uE719";
        public const string Lock = "\uE72E";
        public const string Photo = "\uE91B";
        public const string List = "\uE8FD";
        public const string Chart = "\uE9D2";
        public const string SignOut = "\uE7E8";
        public const string Shield = "\uEA18";
        public const string Tag = "\uE8EC";
        public const string History = "\uE81C";
        public const string Bell = "\uEA8F";
        public const string Forward = "\uE72A";
        public const string Heart = "\uEB51";
    }

    /// <summary>Text weights.</summary>
    public enum FontWeight { Regular, Semibold, Bold }

    /// <summary>Navigation keys for the app shell's tabs.</summary>
    public static class NavKeys
    {
        /// <summary>
        /// Shell.Mount compares these exactly against the key each tab was registered under, so a
        /// page passing any other string lights no tab. The logout tab's key is not listed here.
        /// </summary>
        public const string Home = "home";
        public const string Inventory = "inventory";
        public const string Billing = "billing";
        public const string Customers = "customers";
        public const string Requests = "requests";
        public const string Settings = "settings";
        public const string Subscription = "subscription";
    }
}
