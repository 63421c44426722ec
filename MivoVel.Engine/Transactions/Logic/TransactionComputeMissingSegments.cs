/*
 * Works out which segments of a partly downloaded file still need fetching, as one step run by the
 * transaction engine. TargetFile and Info must be set before Start, which hands both to
 * FileHelpers.DetermineMissingFileSegments and treats a null result as failure. Start reports the
 * outcome itself by calling CompleteTransaction or FailTransaction on the engine, and the list
 * stays readable through MissingSegments afterwards. Fail only writes diagnostics, and the other
 * lifecycle methods do nothing.
 */
using System;
using System.Collections.Generic;
using MivoVel.Engine.Transactions.Framework;
using System.IO;
using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using System.Diagnostics;
using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Transactions.Logic
{
  public class TransactionComputeMissingSegments : ITransactionBehavior
  {
    FileInfo _targetFile;

    public FileInfo TargetFile
    {
      get { return _targetFile; }
      set { _targetFile = value; }
    }

    ArchiveInfo _info;

    public ArchiveInfo Info
    {
      get { return _info; }
      set { _info = value; }
    }

    List<Boolean> _missingSegments;

    /// <summary>
    /// Null until a Start call gets a list back; a later Start that lacks a parameter leaves the
    /// previous list in place.
    /// </summary>
    public List<Boolean> MissingSegments
    {
      get { return _missingSegments; }
    }

    public void Start(Transaction transaction, TransactionEngine engine)
    {
      // Assume failure
      bool bSuccess = false;

      // If we have all the needed params
      if (transaction != null && engine != null && _targetFile != null && _info != null)
      {
        // Determine our missing file segments
        _missingSegments = FileHelpers.DetermineMissingFileSegments(_targetFile, _info);

        // If that didn't fail
        if (_missingSegments != null)
        {
          // Success
          bSuccess = true;
        }
      }

      // With no engine the outcome is not reported anywhere.
      if (engine != null)
      {
        if (bSuccess == true)
        {
          // Mark this transaction as finished
          engine.CompleteTransaction(transaction);
        }
        else
        {
          // Epic fail
          engine.FailTransaction(transaction);
        }
      }
    }

    public void Cancel(Transaction transaction, TransactionEngine engine)
    {
    }

    public void Pause(Transaction transaction, TransactionEngine engine)
    {
    }

    public void Resume(Transaction transaction, TransactionEngine engine)
    {
    }

    public void Complete(Transaction transaction, TransactionEngine engine)
    {
    }

    public void Fail(Transaction transaction, TransactionEngine engine)
    {
      // The first message appends the result of transaction == null, so it reads True when no
      // transaction was passed; the later messages appear only for values that are set.
      LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionComputeMissingSegments failed. transaction: " + (transaction == null));
      if (_targetFile != null)
      {
        LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionComputeMissingSegments failure targetfile: " + _targetFile.FullName);
      }
      if (_info != null)
      {
        LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionComputeMissingSegments failure info: " + _info.ContentID);
      }
      if (_missingSegments != null)
      {
        LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionComputeMissingSegments failure missing segments: " + _missingSegments.Count);
      }
    }
  }
}
