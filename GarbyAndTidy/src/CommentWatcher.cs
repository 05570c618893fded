/*
 * Keeps a process-wide registry of screen types: each Activity type registers one callback and an
 * id, and a notification by id runs that type's callback on its activity's UI thread. AddHandler
 * first removes any earlier registration for the same type, so each type holds at most one
 * callback, id and activity. Every registered callback is also chained into the public multicast
 * _act.
 */
using System;
using System.Collections.Generic;
using Android.App;

#nullable disable

namespace GarbyAndTidy
{
	public class CommentWatcher
	{
		public Action _act;
		static CommentWatcher _instance;
        Dictionary<Type, Action> handlers;
        Dictionary<Type, string> tickets;

		Dictionary<Type, Activity> activities;
        Dictionary<String, Type> ticketsReverse;
        public CommentWatcher ()
        {
            handlers = new Dictionary<Type, Action>();
            tickets = new Dictionary<Type, string>();
            activities = new Dictionary<Type, Activity>();
            ticketsReverse = new Dictionary<string, Type>();
        }

		public static CommentWatcher Instance {  
            get {
                if(_instance == null)
                {
                    _instance = new CommentWatcher();
                }
                return _instance;
			}
		}
		public void RemoveHandler(Activity a)
        {
            // A type that never registered, or was already removed, is ignored.
            if(!handlers.ContainsKey(a.GetType()))
            {
                return;
            }
            var h = handlers[a.GetType()];
            if (_act != null)
            {
                // When the last callback is removed, _act becomes null, so AddHandler starts a new
                // chain.
                _act -= h;
            }
            handlers.Remove(a.GetType());
            // The ticket's reverse entry goes only while it is this screen type's; another type may
            // have registered for the same ticket since.
            if (ticketsReverse.GetValueOrDefault(tickets[a.GetType()]) == a.GetType())
                ticketsReverse.Remove(tickets[a.GetType()]);
            tickets.Remove(a.GetType());
            activities.Remove(a.GetType());
        }
        
		public void AddHandler(Activity a, System.Action act, String id)
		{
			// Re-registering replaces the old callback and keeps the Add calls below from throwing
			// on a duplicate key.
			RemoveHandler(a);
			
			handlers.Add(a.GetType(), act );
			tickets.Add(a.GetType(), id);
            // The latest screen type to register for a ticket id is the one notified for it.
            ticketsReverse[id] = a.GetType();
			activities.Add(a.GetType(), a);
			
            if (_act == null)
            {
				_act = act;
				return;
			}
			_act += act;
		}
        public void NotifyActivity(string ticketId)
		{
			if (ticketsReverse.ContainsKey(ticketId)){
                Type t = ticketsReverse[ticketId];
                // Only that type's own callback runs, not the whole _act chain; an unknown id does
                // nothing.
                activities[t].RunOnUiThread (handlers[t]);
			}


		}
	}
}
