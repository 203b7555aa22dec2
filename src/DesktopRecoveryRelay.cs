/*
 * Exceptions: an IOException-derived relay failure with a message, and a rejected code without
 * one.
 */
using System;
using System.IO;
using System.Net.Security;
sealed class DesktopRecoveryRelayException:IOException { internal DesktopRecoveryRelayException(string message):base(message){} }
sealed class DesktopRecoveryCodeRejectedException:Exception { }
