/*
 * Sets up usage statistics for the current pricing experiment: it gives the user a persistent id,
 * assigns or restores an experiment case, and picks a collector to send statistics through. All
 * persistent state lives under one current-user registry key, which the constructor and
 * ChooseExperimentCase each open or create on their own. The constructor first settles the user id
 * and the case. It then tries to start a helper process and reach its collector over IPC remoting,
 * and falls back to a remote collector for the configured statistics host when that attempt yields
 * null. Either way the collector is wrapped in SilentStatisticsCollectorWrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.SCollector.Properties;
using Microsoft.Win32;

namespace VALMEBEX.Player.UI.Contexts.Default
{
    internal class DefaultStatisticsContext : IStatisticsContext
    {
        private static readonly string RegistryPathSystemSettings = Resources.RegistryPathSystemSettings;
        private static readonly string UserIdKeyName = Resources.UserIdKeyName;
        private static readonly string ExperimentNameKeyName = Resources.ExperimentNameKeyName;
        private static readonly string ExperimentCaseKeyName = Resources.ExperimentCaseKeyName;
        private static readonly string StatisticsHost = Resources.StatisticsHost;

        private const string CurrentExperimentName = "TracksUnlimitedOneDollar";

        /// <summary>
        /// Maps each case to its share of the range from 0 to 1, walked in order as adjacent
        /// slices. With the single entry First at 1.0, every draw lands in First.
        /// </summary>
        private Dictionary<ExperimentCase, double> _casesDistribution = new Dictionary<ExperimentCase, double>()
                {
                    {ExperimentCase.First, 1.0},
                };

        /// <summary>
        /// Replaces the stored user id when it is missing or does not parse as a Guid; for example,
        /// an empty value and "abc" both lead to a new Guid being written back. Only this
        /// replacement sets IsFirstStart, so a fresh install and an unreadable id both report a
        /// first start.
        /// </summary>
        public Guid GenerateGuidIfNeeded(RegistryKey key)
        {
            var accessGuidFromRegistry = key.GetValue(UserIdKeyName) as string;

            Guid guid;

            if (string.IsNullOrEmpty(accessGuidFromRegistry) || !Guid.TryParse(accessGuidFromRegistry, out guid))
            {
                guid = Guid.NewGuid();
                IsFirstStart = true;
                key.SetValue(UserIdKeyName, guid.ToString());
            }

            return guid;
        }

        public DefaultStatisticsContext()
        {
            // The key is opened writable because the id, experiment name and case may all be
            // written to it below.
            RegistryKey systemSettingsKey = Registry.CurrentUser.OpenSubKey(RegistryPathSystemSettings, true);
            if (systemSettingsKey == null)
            {
                systemSettingsKey = Registry.CurrentUser.CreateSubKey(RegistryPathSystemSettings,
                                                                      RegistryKeyPermissionCheck.ReadWriteSubTree);
            }

            Guid userId;
            // The key is disposed when this block ends; ChooseExperimentCase, called from inside
            // it, opens its own handle to the same path.
            using (systemSettingsKey)
            {
                userId = GenerateGuidIfNeeded(systemSettingsKey);

                UserId = userId;

                var experimentName = systemSettingsKey.GetValue(ExperimentNameKeyName) as string;

                if (string.IsNullOrEmpty(experimentName))
                {
                    //если в реестре нет имени эксперимента, то записываем текущее
                    systemSettingsKey.SetValue(ExperimentNameKeyName, CurrentExperimentName);
                    // ChooseExperimentCase stores the drawn case, so on the next start the final
                    // else branch finds both name and case present.
                    ChooseExperimentCase();
                }
                else if (experimentName != CurrentExperimentName)
                {
                    //в реестре имя отличается от текущего.. значит предыдущий эксперимент закончился
                    systemSettingsKey.SetValue(ExperimentNameKeyName, CurrentExperimentName);
                    ChooseExperimentCase();
                }
                else
                {
                    //в реестре есть информация по текущему эксперименту
                    //нужно определить какой кейс был выбран ранее
                    var experimentContextRecord = systemSettingsKey.GetValue(ExperimentCaseKeyName) as string;

                    if (string.IsNullOrEmpty(experimentContextRecord))
                    {
                        //записи о кейсе нет - случай быть не должен, просто присваиваем новый.
                        ChooseExperimentCase();
                    }
                    else
                    {
                        ExperimentCase currentCase;
                        // Restores a case saved earlier by ChooseExperimentCase; a value that
                        // names no ExperimentCase member falls to the else branch.
                        if (Enum.TryParse(experimentContextRecord, out currentCase))
                        {
                            CurrentCase = currentCase;
                        }
                        else
                        {
                            //случай выбора несуществующего кейса. такого тоже быть не должно. 
                            //присваиваем новый кейс
                            ChooseExperimentCase();
                        }
                    }
                }

            }
            // The helper process is tried first. The remote fallback is built only when
            // StartEService returns null, which it does on any exception or when the helper exits
            // instead of serving.
            Collector = StartEService();

            if (Collector == null)
            {
                // The fallback receives the user id, experiment name and case directly, because it
                // has no helper process to work through.
                var remoteCollector = new RemoteStatisticsCollector(userId, StatisticsHost, CurrentExperimentName,
                                                                    CurrentCase);
                Collector = new SilentStatisticsCollectorWrapper(remoteCollector);
            }
        }



        /// <summary>
        /// Генерит значения кейса эксперимента
        /// </summary>
        private void ChooseExperimentCase()
        {
            var random = new Random();

            // Draws a value in [0, 1) and picks the first slice that contains it. For example, a
            // draw of 0.42 meets 0.42 >= 0.0 and 0.42 < 1.0 + 0.0, so First is chosen.
            var generatedDouble = random.NextDouble();

            double threshold = 0.0;
            foreach (var caseSlot in _casesDistribution)
            {
                double chance = caseSlot.Value;

                if (generatedDouble >= threshold && generatedDouble < chance + threshold)
                {
                    CurrentCase = caseSlot.Key;

                    // The key is opened here apart from the constructor's handle, created if
                    // missing, and closed right after the case is written.
                    RegistryKey systemSettingsKey = Registry.CurrentUser.OpenSubKey(RegistryPathSystemSettings, true);
                    if (systemSettingsKey == null)
                    {
                        systemSettingsKey = Registry.CurrentUser.CreateSubKey(RegistryPathSystemSettings,
                                                                              RegistryKeyPermissionCheck
                                                                                    .ReadWriteSubTree);
                    }

                    using (systemSettingsKey)
                    {
                        systemSettingsKey.SetValue(ExperimentCaseKeyName, CurrentCase);
                    }

                    // Returns after the first matching slice; if no slice contains the draw,
                    // CurrentCase and the registry are left unchanged.
                    return;
                }
                // Moves the lower bound up so the next case's slice starts where this one ends.
                threshold += caseSlot.Value;
            }
        }

        public Guid UserId { get; private set; }
        public bool IsFirstStart { get; private set; }
        public IStatisticsCollector Collector { get; private set; }

        public ExperimentCase CurrentCase { get; private set; }
        public string ExperimentName
        {
            get { return CurrentExperimentName; }
        }

        /// <summary>
        /// Запускает экземпляр VALMEBEX.Player.EService через Process
        /// Подгружает удаленный объект экземпляра VALMEBEX.Player.EService через Remoting
        /// и присваивает локальной переменной ссылку на удаленный объект
        /// После вызова метода, становится возможным вызывать методы удаленного экземпляра через ссылку 
        /// (ВНИМАНИЕ! не забывать об асинхронности удаленных и локальных вызовов!)
        /// </summary>
        /// <returns>Ссылка на удаленный объект</returns>
        private IStatisticsCollector StartEService()
        {
            IStatisticsCollector collector;

            try
            {
                // The helper executable is looked up in the entry assembly's folder. If it is
                // absent, Process.Start throws and the method returns null.
                string exePath =
                    Path.Combine(
                        Path.GetDirectoryName(
                            Assembly.GetEntryAssembly().Location),
                        @"VALMEBEX.Player.EService.exe");

                int currentProcessId = Process.GetCurrentProcess().Id;

                string arguments = "";

                // One fresh Guid ties together this run's arguments, event name and IPC channel
                // name. The helper receives it with this process's id, giving arguments such as
                // "<guid> 1234".
                var channelGuid = Guid.NewGuid();

                arguments += channelGuid.ToString();
                arguments += " ";
                arguments += currentProcessId;

                var pacemakerChannelName = "EService-" + channelGuid.ToString();

                // The event is named system-wide, starts unsignalled and resets automatically, so
                // a signal on the same name from another process ends the wait below.
                var pacemakerSyncEvent = new EventWaitHandle(false, EventResetMode.AutoReset, pacemakerChannelName);

                Process processCollector;

                // Disposing the Process object at the end of this block releases only its handle;
                // the helper keeps running.
                using (processCollector = Process.Start(
                                                    new ProcessStartInfo
                                                    {
                                                        FileName = exePath,
                                                        Arguments = arguments,
                                                        UseShellExecute = false,
                                                        RedirectStandardOutput = true,
                                                        CreateNoWindow = true,
                                                        WindowStyle = ProcessWindowStyle.Hidden
                                                    }))
                {
                    // Setting the same event when the helper exits means the wait below also ends
                    // on exit.
                    EventHandler onExited = (sender, args) => pacemakerSyncEvent.Set();

                    processCollector.Exited += onExited;
                    processCollector.EnableRaisingEvents = true;

                    // Blocks the calling thread with no timeout until the event is set.
                    pacemakerSyncEvent.WaitOne();

                    // The handler is removed after the wait, so a later exit of the helper no
                    // longer touches the event.
                    processCollector.Exited -= onExited;

                    // A helper that has exited serves nothing: the caller falls back.
                    if (processCollector.HasExited)
                    {
                        return null;
                    }

                    ChannelServices.RegisterChannel(new IpcClientChannel(), false);

                    // The URL reuses the event's name, so the client targets the channel named
                    // after the Guid passed to the helper.
                    RemotingConfiguration.RegisterWellKnownClientType(typeof(IpcStatisticsCollector), "ipc://" + pacemakerChannelName + "/IpcStatisticsCollector");

                    // After the well-known registration, constructing IpcStatisticsCollector gives
                    // a remoting proxy to the helper's object instead of a local instance.
                    collector = new SilentStatisticsCollectorWrapper(new IpcStatisticsCollector());
                }
            }
            catch (Exception)
            {
                collector = null;
            }

            return collector;
        }
    }
}
