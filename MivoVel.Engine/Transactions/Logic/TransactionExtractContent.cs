using System;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Content;
using System.IO;
using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.Utilities;

namespace MivoVel.Engine.Transactions.Logic
{
  public class TransactionExtractContent : ITransactionBehavior
  {
    /// <summary>
    /// The success result of this transaction behavior.
    /// 
    /// *
    /// This will only be set to true if we
    /// successfully extract the target archive.
    /// *
    /// </summary>
    bool _extractSuccess;

    public bool ExtractSuccess
    {
      get { return _extractSuccess; }
    }

    /// <summary>
    /// The info object to manage our transaction behavior.
    /// </summary>
    ArchiveInfo _info;

    public ArchiveInfo Info
    {
      get { return _info; }
      set { _info = value; }
    }

    /// <summary>
    /// This is the target file we will attempt to extract.
    /// </summary>
    FileInfo _targetFile;

    public FileInfo TargetFile
    {
      get { return _targetFile; }
      set { _targetFile = value; }
    }

    /// <summary>
    /// This is the ContentInstaller we will use to install the 
    /// content when the time is right.
    /// </summary>
    ContentInstaller _contentInstaller;

    public ContentInstaller Installer
    {
      get { return _contentInstaller; }
      set { _contentInstaller = value; }
    }

    public void Start(Transaction transaction, TransactionEngine engine)
    {
      _extractSuccess = false;

      if (this.TargetFile != null && this.TargetFile.Exists && this._contentInstaller != null)
      {
        // Deserialize the installer info file the DA Content Service gave us
        Info.InstallerInfo = this._contentInstaller.GetInstallInfo(this.TargetFile.FullName);

        // If there were no errors in the deserialization of the torrent file
        if (Info.InstallerInfo.Error == InstallInfo.eErrors.ERR_NONE)
        {
          // Start extracting the content for the target archive
          _extractSuccess = this._contentInstaller.ExtractContent(Info.InstallerInfo);
        }
      }

      engine.CompleteTransaction(transaction);
    }

    public void Cancel(Transaction transaction, TransactionEngine engine)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    public void Pause(Transaction transaction, TransactionEngine engine)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    public void Resume(Transaction transaction, TransactionEngine engine)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    public void Complete(Transaction transaction, TransactionEngine engine)
    {
    }

    public void Fail(Transaction transaction, TransactionEngine engine)
    {
    }
  }
}
