/*
 * Works through a queue of pending attach requests one at a time, waiting while other operations
 * are busy. Each request is routed to file attachment, insertion into a target, or a new-session
 * offer, depending on which fields it carries. A recursive helper collects every logical-tree
 * descendant of a given type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalveLia.Desktop
{
    using Clipboard = System.Windows.Clipboard;
    using DataFormats = System.Windows.DataFormats;
    using DataObject = System.Windows.DataObject;
    using Ellipse = System.Windows.Shapes.Ellipse;
    using MessageBox = System.Windows.MessageBox;
    using WpfColor = System.Windows.Media.Color;
    using WpfPoint = System.Windows.Point;
    using WpfRect = System.Windows.Rect;
    using WpfSize = System.Windows.Size;
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lazy depth-first walk: a matching child is yielded before any matches beneath it, and a
        /// null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindAll<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
            {
                yield break;
            }
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                if (child is T directMatch)
                {
                    yield return directMatch;
                }
                foreach (T match in FindAll<T>(child))
                {
                    yield return match;
                }
            }
        }

        private async Task DrainAttachQueueAsync()
        {
            try
            {
                while (pendingAttach.Count > 0 && !closing)
                {
                    // Polls every 150 ms instead of dequeuing while a clipboard, launch,
                    // attach-offer or opening operation is active.
                    if (clipboardBusy || launchBusy || attachOfferBusy || opening)
                    {
                        await Task.Delay(150);
                        continue;
                    }
                    // If the dequeue fails, the loop simply re-tests the count and the closing
                    // flag.
                    if (!pendingAttach.TryDequeue(out PendingAttach request))
                    {
                        continue;
                    }
                    if (pendingAttach.Count > 0)
                    {
                        // Tells the user how many requests still wait behind this one; there is no
                        // notice when it is the last.
                        ShowAttachResult(TalveLia.Core.AttachNoticeKind.Info, TalveLia.Core.AttachFeedback.QueueText(pendingAttach.Count));
                    }
                    // Paths take precedence over Files. A request that has neither is dequeued and
                    // dropped.
                    if (request.Paths != null)
                    {
                        await AttachFilesAsync(request.Paths, request.Target, request.Client);
                    }
                    else if (request.Files != null && request.Target != null)
                    {
                        await InsertAttachmentsAsync(request.Files, request.Title, request.Target, request.Client);
                    }
                    else if (request.Files != null)
                    {
                        await OfferNewSessionAsync(request.Files, request.Title, request.Screenshot);
                    }
                }
            }
            finally
            {
                // Runs even if a handler throws, so requests still queued restart a drain unless
                // the window is closing.
                attachDrainRunning = false;
                if (pendingAttach.Count > 0 && !closing)
                {
                    ScheduleAttachDrain();
                }
            }
        }
    }
}
