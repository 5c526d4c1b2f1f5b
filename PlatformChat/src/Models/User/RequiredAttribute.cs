/*
 * Empty marker attribute, usable only inside this assembly; it carries no data.
 */
using System;

namespace PlatformChat.Models.User
{
    internal class RequiredAttribute : Attribute
    {
    }
}
