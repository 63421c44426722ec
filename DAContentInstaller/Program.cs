using System;
using System.Windows.Forms;

using MivoVel.Engine.Diagnostics;

namespace DAContentInstaller
{
   static class Program
   {
      /// <summary>
      /// The log collects every engine message from the start; MainForm replays its events and
      /// then listens to it.
      /// </summary>
      [STAThread]
      static void Main()
      {
         GenericLog log = new GenericLog();
         LogMessageGenerator.AddLogMessageEventHandler(log.LogMessage);

         Application.Run(new MainForm(log));
      }
   }
}
