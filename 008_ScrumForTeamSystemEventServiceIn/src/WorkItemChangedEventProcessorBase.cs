/*
 * ProcessEvent skips any event that is not a WorkItemChangedEvent. For the rest it loads the rules
 * on first use. It calls ProcessLinkChanges with all rules when links were added or deleted, then
 * ProcessMatchedRules with the matching rules, if there are any. Subclasses report progress
 * through OnMessage and can guard their hooks with AssertEventAndStoreAreNotNull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.Infrastructure
{
    /// <summary>
    /// Base of the processors of WorkItemChangedEvents: loads the rules once, gets the store of
    /// the event's server, and hands link changes and matching rules to the processor. A failure
    /// is raised as ExceptionMessage, not thrown to the worker.
    /// </summary>
    public abstract class WorkItemChangedEventProcessorBase<T> : ITfsEventProcessor
    {
        private readonly IWorkItemStoreRepository workItemStoreRepository;
        /// <summary>
        /// Null until the first WorkItemChangedEvent arrives, then kept for the life of the
        /// processor.
        /// </summary>
        private IRulesCollection<T> rules;

        protected WorkItemChangedEventProcessorBase(IWorkItemStoreRepository workItemStoreRepository)
        {
            this.workItemStoreRepository = workItemStoreRepository;
        }

        public event EventHandler<ActionEventArgs> Message;

        public event EventHandler<ExceptionActionEventArgs> ExceptionMessage;

        public void ProcessEvent(ITfsEvent tfsEvent)
        {
            var workItemChangedEvent = tfsEvent.EventSource as WorkItemChangedEvent;
            if (workItemChangedEvent == null)
            {
                return;
            }

            try
            {
                // If LoadRules throws, the failure is raised as ExceptionMessage and loading is
                // tried again on the next event.
                this.rules = this.rules ?? this.LoadRules();
                var workItemStore = this.workItemStoreRepository.GetWorkItemStore(tfsEvent.ServerIdentity.Url);
                // Link changes get every rule, not only the matched ones, and run first; a throw
                // here skips the matched rules for this event.
                if (workItemChangedEvent.HasLinkChanges())
                {
                    this.ProcessLinkChanges(workItemChangedEvent, workItemStore, this.rules);
                }

                // ToList evaluates the matching once, so the count check and the hook see the same
                // rules.
                var matchedRules = this.rules.GetMatchingRules(workItemChangedEvent).ToList();
                if (matchedRules.Count != 0)
                {
                    this.ProcessMatchedRules(workItemChangedEvent, workItemStore, matchedRules);
                }
            }
            catch (Exception ex)
            {
                // With no handler attached, the exception is dropped silently.
                if (this.ExceptionMessage != null)
                {
                    this.ExceptionMessage(this, new ExceptionActionEventArgs(ex));
                }
            }
        }

        protected static void AssertEventAndStoreAreNotNull(WorkItemChangedEvent workItemChangedEvent, WorkItemStore workItemStore)
        {
            if (workItemChangedEvent == null)
            {
                throw new ArgumentNullException("workItemChangedEvent");
            }

            if (workItemStore == null)
            {
                throw new ArgumentNullException("workItemStore");
            }
        }

        /// <summary>
        /// The sender is passed on as given, so a subclass can name an object other than itself.
        /// </summary>
        protected void OnMessage(object sender, string message)
        {
            if (this.Message != null)
            {
                this.Message(sender, new ActionEventArgs(message));
            }
        }

        protected abstract IRulesCollection<T> LoadRules();

        protected abstract void ProcessLinkChanges(WorkItemChangedEvent workItemChangedEvent, WorkItemStore workItemStore, IEnumerable<T> allRules);

        protected abstract void ProcessMatchedRules(WorkItemChangedEvent workItemChangedEvent, WorkItemStore workItemStore, IEnumerable<T> matchedRules);
    }
}
