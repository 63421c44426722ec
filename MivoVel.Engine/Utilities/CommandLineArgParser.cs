/*
 * Splits a command line into switches and their values, then calls the handler registered for each
 * switch. Handlers must be registered before Parse. Parse skips the first array element, treats
 * each element that starts with '-' as a switch, and gathers the elements after it, up to the next
 * switch, as its arguments. After all elements are read, each known switch's handler runs once
 * with every value collected for it.
 */
using System;
using System.Collections.Generic;

namespace MivoVel.Engine.Utilities
{
    public class CommandLineArgParser
    {
        public delegate void CommandArgHandler(string sCommand, List<string> sArgs);

        private string[] m_aArgs;
        private Dictionary<string, List<string>> m_commandArguments;
        private Dictionary<string, CommandArgHandler> m_commandArgHandlerMap;
        /// <summary>
        /// Static, so setting it on one parser affects every instance. It runs after the specific
        /// handler for each dispatched switch.
        /// </summary>
        private static CommandArgHandler globalHandler;

        public CommandLineArgParser(string[] aArgs)
        {
            m_aArgs = aArgs;
            m_commandArguments = new Dictionary<string, List<string>>();
            m_commandArgHandlerMap = new Dictionary<string, CommandArgHandler>();
        }

        public void SetGlobalHandler(CommandArgHandler handler)
        {
            globalHandler = handler;
        }

        /// <summary>
        /// Keys must be lowercase to match, because ParseCommand lowercases switches and the
        /// dictionary compares case-sensitively. Registering the same name twice makes
        /// Dictionary.Add throw.
        /// </summary>
        public void RegisterHandler(string sCommand, CommandArgHandler handler)
        {
            m_commandArgHandlerMap.Add(sCommand, handler);
        }

        public void Parse()
        {
            if (m_aArgs.Length > 1)
            {
                int i = 1;
                while (i < m_aArgs.Length)
                {
                    int nArgDelta = 1;
                    string sCommand = null;

                    bool bCommandValid = ParseCommand(m_aArgs[i], out sCommand);
                    if (bCommandValid)
                    {
                        // Example: for { "app", "-Out", "a.txt", "b.txt", "-v" } with handlers for
                        // out and v, out collects [a.txt, b.txt], i advances by 3 to "-v", and v
                        // gets an empty list.
                        nArgDelta += ParseCommandArguments(sCommand, i+1);
                    }
                    else
                    {
                        // An unknown switch advances by only one element, so each of its values is
                        // then tried as a switch and reported as invalid too.
                        Console.WriteLine("Invalid command (or no handler for): " + m_aArgs[i]);
                    }

                    i += nArgDelta;
                }
            }

            // invoke the delegates for all commands now
            foreach (string sCommand in m_commandArguments.Keys)
            {
                // A switch given more than once shares one list, so its handler runs once with all
                // its values. Dispatch order follows the dictionary's enumeration. A second Parse
                // call reruns the handlers, with the new values appended to the first run's lists.
                CommandArgHandler handler = null;
                bool bHandlerFound = m_commandArgHandlerMap.TryGetValue(sCommand, out handler);
                if (bHandlerFound)
                {
                    List<string> args = null;
                    bool bArgsFound = m_commandArguments.TryGetValue(sCommand, out args);
                    if (bArgsFound)
                    {
                        handler.Invoke(sCommand, args);
                        if (null != globalHandler)
                        {
                            globalHandler.Invoke(sCommand, args);
                        }
                    }
                }
            }
        }

        private bool ParseCommand(string sArg, out string sCommand)
        {
            bool bFound = false;
            sCommand = string.Empty;

            if (sArg.StartsWith("-"))
            {
                sCommand = sArg.Substring(1, sArg.Length - 1).ToLower();

                CommandArgHandler handler = null;
                bool bHandlerFound = m_commandArgHandlerMap.TryGetValue(sCommand, out handler);
                if (bHandlerFound)
                {
                    if (!m_commandArguments.ContainsKey(sCommand))
                    {
                        List<string> sArgs = new List<string>();
                        m_commandArguments.Add(sCommand, sArgs);
                    }

                    bFound = true;
                }
            }

            return bFound;
        }

        private int ParseCommandArguments(string sCommand, int nOffset)
        {
            bool bFinished = false;
            int nArgCount = 0;

            while (!bFinished)
            {
                if (nOffset < m_aArgs.Length)
                {
                    if (m_aArgs[nOffset].StartsWith("-"))
                    {
                        bFinished = true;
                    }
                    else
                    {
                        List<string> sArgs = null;
                        if (m_commandArguments.TryGetValue(sCommand, out sArgs))
                        {
                            sArgs.Add(m_aArgs[nOffset]);
                        }

                        nArgCount++;
                        nOffset++;
                    }
                }
                else
                {
                    bFinished = true;
                }
            }

            return nArgCount;
        }
    }
}
