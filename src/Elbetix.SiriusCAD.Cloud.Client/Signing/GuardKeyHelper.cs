/*
 * Reads login data and the parts of a signing key from a Guardant hardware key, with fixed
 * built-in values when no usable key is found. The single shared Instance looks for the key once,
 * on construction; only if startup, handle creation, access codes, find mode, find and login all
 * succeed does the mode switch from ServerClient to BinaryClient. In BinaryClient mode each getter
 * first checks that the key is still present, then reads a fixed-size block of key memory under a
 * named mutex and throws CADGuardantException on any error. Dispose logs out, closes the handle,
 * cleans up the API and releases the mutex.
 */
using Guardant;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.Signing;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Elbetix.SiriusCAD.Cloud.Client.Guardant
{
  public class GuardKeyHelper : IDisposable
  {
    /// <summary>
    /// Created by the static initializer, so key detection runs once for this type and every caller
    /// shares one handle and one mode.
    /// </summary>
    public static readonly GuardKeyHelper Instance = new GuardKeyHelper();

    /// <summary>
    /// The memory blocks lie back to back: each address is the previous one plus its length, e.g.
    /// 0x21C + 16 = 0x22C for the password, 0x34C + 3 = 0x34F for InverseQ, and Q ends at 0x44F +
    /// 64 = 0x48F.
    /// </summary>
    private const int LOGIN_ADDR = 0x21c;
    private const int LOGIN_LENGTH = 16;

    private const int PASSWORD_ADDR = 0x22C;
    private const int PASSWORD_LENGTH = 32;

    private const int D_ADDR = 0x24C;
    private const int D_LENGTH = 128;

    private const int DP_ADDR = 0x2CC;
    private const int DP_LENGTH = 64;

    private const int DQ_ADDR = 0x30C;
    private const int DQ_LENGTH = 64;

    private const int Exponent_ADDR = 0x34c;
    private const int Exponent_LENGTH = 3;

    private const int InverseQ_ADDR = 0x34f;
    private const int InverseQ_LENGTH = 64;

    private const int Modulus_ADDR = 0x38f;
    private const int Modulus_LENGTH = 128;

    private const int P_ADDR = 0x40f;
    private const int P_LENGTH = 64;

    private const int Q_ADDR = 0x44f;
    private const int Q_LENGTH = 64;


    /// <summary>
    /// Defaults to ServerClient and only findKey changes it, so any failed detection step leaves
    /// the built-in values in use.
    /// </summary>
    private LicenseMode _licenseMode = LicenseMode.ServerClient;
    /// <summary>
    /// A named mutex, not owned at creation, serializes reads from the key; on Windows the name
    /// makes it shared by every process that opens a mutex with the same name.
    /// </summary>
    private readonly Mutex _mutex = new Mutex(false, "sapr_mutex_using_guard_key");

    private GuardKeyHelper()
    {
      findKey();
    }

    #region IDisposable Support
    /// <summary>
    /// Makes repeated Dispose calls do nothing after the first.
    /// </summary>
    private bool disposedValue = false; // Для определения избыточных вызовов

    /// <summary>
    /// Stays at its default when the API startup fails, which Dispose detects through a zero
    /// Address.
    /// </summary>
    private Handle _handle;

    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if( disposing)
        {
          // Logout and close happen only for a handle that was created; GrdCleanup below runs even
          // when startup or handle creation failed.
          if (IntPtr.Zero != _handle.Address)
          {
            GrdApi.GrdLogout(_handle);
            GrdApi.GrdCloseHandle(_handle);
          }

          GrdApi.GrdCleanup();
          _mutex.Dispose();
        }

        disposedValue = true;
      }
    }

    public void Dispose() => Dispose(true);

    #endregion

    /// <summary>
    /// Read-only view of the mode chosen by findKey.
    /// </summary>
    public LicenseMode LicenseMode => _licenseMode;

    public void AssertIsKeyPresent()
    {
      // Without a key there is nothing to check, so this never throws in ServerClient mode. In
      // BinaryClient mode any GrdCheck status other than OK is reported with the key-removed
      // message.
      if (LicenseMode.ServerClient == _licenseMode) return;

      GrdE GuardError = GrdApi.GrdCheck(_handle);
      if (GrdE.OK != GuardError) throw new CADGuardantException(MsgStrings.GrdKeyRemoved);
    }

    public string GetLogin()
    {
      if( _licenseMode == LicenseMode.BinaryClient )
      {

        AssertIsKeyPresent();
        // The presence check above runs outside the mutex; only the read itself is serialized.
        var login = new byte[LOGIN_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          // The read fills the whole 16-byte buffer starting at the login address.
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)LOGIN_ADDR, login);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {
          // The bytes are decoded as ASCII, and leading and trailing white space is trimmed.
          return Encoding.ASCII.GetString(login).Trim();
        }

        // Any read status other than OK ends in CADGuardantException with the generic key error
        // message.
        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return "<LOGIN_PLACEHOLDER>";
    }

    public string GetPassword()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var password = new byte[PASSWORD_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          // The password block starts where the 16-byte login block ends.
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)PASSWORD_ADDR, password);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {
          return Encoding.ASCII.GetString(password).Trim();
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return "";
    }

    public byte[] GetD()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var d = new byte[D_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)D_ADDR, d);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {

          // Returned as read, with no decoding, always D_LENGTH bytes long.
          return d;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return Convert.FromBase64String("<RSA_D_BASE64_PLACEHOLDER>");
    }

    public byte[] GetDP()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var dp = new byte[DP_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)DP_ADDR, dp);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {

          // Key parts follow the same pattern as GetD: check, locked read, raw bytes or exception.
          return dp;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return Convert.FromBase64String("<RSA_DP_BASE64_PLACEHOLDER>");
    }

    public byte[] GetDQ()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var dq = new byte[DQ_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)DQ_ADDR, dq);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {

          return dq;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return Convert.FromBase64String("<RSA_DQ_BASE64_PLACEHOLDER>");
    }

    public byte[] GetExponent()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var exponent = new byte[Exponent_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)Exponent_ADDR, exponent);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {

          // The three bytes are returned as read from the key.
          return exponent;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return Convert.FromBase64String("AQAB");
    }

    public byte[] GetInverseQ()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var inverseQ = new byte[InverseQ_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)InverseQ_ADDR, inverseQ);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {

          return inverseQ;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return Convert.FromBase64String("<RSA_INVERSEQ_BASE64_PLACEHOLDER>");
    }

    public byte[] GetModulus()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var modulus = new byte[Modulus_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)Modulus_ADDR, modulus);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {

          // Modulus is one of the two longest blocks read, 128 bytes, the same length as D.
          return modulus;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return Convert.FromBase64String("qgsz6hLTDXwAXxsdjqxiquDMDDvp9Fzs+R9fP1coLI1+9H+gLEDhY+dcDq0z5DgjROHeNGfslmQ/PlpICJES6q+vpTK7zSWPpLdqq442ciA7lqo3HhC1MZyDAAM89JOn2MVJ1e2qVOBEiq7ttDy3Zf5RLdu29oL3DvRp2ZQvfCc=");
    }

    public byte[] GetP()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var p = new byte[P_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)P_ADDR, p);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {

          return p;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return Convert.FromBase64String("<RSA_P_BASE64_PLACEHOLDER>");
    }

    public byte[] GetQ()
    {
      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        var q = new byte[Q_LENGTH];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          GuardError = GrdApi.GrdRead(_handle, (GrdUAM)Q_ADDR, q);
        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {

          return q;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }
      else
        return Convert.FromBase64String("<RSA_Q_BASE64_PLACEHOLDER>");
    }

    public string GetAnswer( string ask)
    {
      // A null challenge gives an empty answer in either mode without touching the key.
      if (ask == null) return string.Empty;

      if (_licenseMode == LicenseMode.BinaryClient)
      {

        AssertIsKeyPresent();
        // The challenge must be Base64; invalid text makes Convert.FromBase64String throw
        // FormatException before the mutex is taken.
        var in_buf = Convert.FromBase64String(ask);
        var out_buf = new byte[8];

        _mutex.WaitOne();
        GrdE GuardError;
        try
        {
          // The key hashes the decoded challenge into the 8-byte output buffer.
          GuardError = GrdApi.GrdHashEx(_handle, GrdAlgNum.Hash, in_buf, GrdSC.All, out_buf);

        }
        finally
        {
          _mutex.ReleaseMutex();
        }

        if (GuardError == GrdE.OK)
        {
          // Eight bytes encode to 12 Base64 characters, the last being one '=' of padding.
          var ans = Convert.ToBase64String(out_buf);

          return ans;
        }

        throw new CADGuardantException(MsgStrings.GrdError);
      }

      // In ServerClient mode no answer is computed and an empty string is returned.
      return string.Empty;
    }

    /// <summary>
    ///  ключа нет, работаем бесплатно, или найден ключ и получены все необходимые разрешения
    /// </summary>
    private void findKey()
    {

      // Each step needs the one before it: startup must succeed before a handle is created, and a
      // zero handle address skips the rest.
      if (GrdE.OK == GrdApi.GrdStartup(GrdFMR.Local))
      {
        _handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);

        if (IntPtr.Zero != _handle.Address)
        {
          // The && chain stops at the first call that does not return OK, so the mode changes only
          // when the access codes, the find mode, finding the first key and the per-station login
          // all succeed.
          if (GrdE.OK == GrdApi.GrdSetAccessCodes(_handle, 0xa6e2eb75) &&
               GrdE.OK == GrdApi.GrdSetFindMode(_handle, GrdFMR.Local, GrdFM.NProg | GrdFM.Type, 0x00000002, 0, 0, 0, 0, GrdDT.DOS, GrdFMM.On, GrdFMI.USB) &&
               GrdE.OK == GrdApi.GrdFind(_handle, GrdF.First, out uint _, out FindInfo _findInfo) &&
               GrdE.OK == GrdApi.GrdLogin(_handle, GrdLM.PerStation))
          {

            // After login the access codes are set again, this time with a second code added.
            GrdApi.GrdSetAccessCodes(_handle, 0xa6e2eb75, 0x108164cb);

            // From here on every getter reads from the key instead of returning the built-in
            // values.
            _licenseMode = LicenseMode.BinaryClient;
          }
        }
      }
    }
  }
}
