/*
 * Runs work on a BackgroundWorker thread and reports the outcome through completion handlers.
 * LoadAsync disables the view, fetches items in the background, passes them or the error back to
 * the view, then re-enables it. ExecuteAsync runs an action and sends the outcome to a success or
 * failure callback, without touching any view. RunWorkerCompleted is raised through the
 * synchronization context of the thread that called RunWorkerAsync, so when these helpers are
 * called from the UI thread, the completion handlers can update the UI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ScrumForTeamSystem.Setup.SfTSConfigatorUI
{
    internal static class AsyncHelper
    {
        public static void LoadAsync<T>(IMainUI view
            , Func<IEnumerable<T>> loadItems
            , Action<IEnumerable<T>> updateCollection
            , Action callback)
        {
            if (view == null)
                throw new ArgumentNullException("view");
            if (loadItems == null)
                throw new ArgumentNullException("loadItems");

            // Interaction is turned back on only at the very end of the completion handler, and
            // this also happens after an error.
            view.EnableUIInteration(false);

            var worker = new BackgroundWorker();
            DoWorkEventHandler onDoWork = (s, e) =>
            {
                // This runs on the worker thread. An exception thrown by loadItems is caught by
                // BackgroundWorker and shows up as e.Error in the completion handler.
                e.Result = loadItems();
            };
            RunWorkerCompletedEventHandler onCompleted = (s, e) =>
            {
                if (e.Error != null)
                {
                    view.SetStatus(e.Error);
                }
                else if (updateCollection != null)
                {
                    updateCollection(e.Result as IEnumerable<T>);
                }

                // The callback runs whether or not the load failed, and it runs before interaction
                // is re-enabled.
                if (callback != null)
                    callback();

                view.EnableUIInteration(true);
            };

            worker.DoWork += onDoWork;
            worker.RunWorkerCompleted += onCompleted;
            worker.RunWorkerAsync();
        }

        public static void ExecuteAsync(Action executeAction
            , Action successCallback
            , Action<Exception> failedCallback)
        {
            if (executeAction == null)
                throw new ArgumentNullException("executeAction");

            var worker = new BackgroundWorker();
            DoWorkEventHandler onDoWork = (s, e) =>
            {
                // This runs on the worker thread, so the action must not touch UI controls
                // directly; only the completion callbacks are marshalled back.
                executeAction.Invoke();
            };
            RunWorkerCompletedEventHandler onCompleted = (s, e) =>
            {
                // An error goes to failedCallback, if any, and never on to successCallback.
                if (e.Error != null)
                {
                    if (failedCallback != null)
                        failedCallback(e.Error);
                    return;
                }

                if (successCallback != null)
                    successCallback();
            };

            worker.DoWork += onDoWork;
            worker.RunWorkerCompleted += onCompleted;
            worker.RunWorkerAsync();
        }
    }
}
