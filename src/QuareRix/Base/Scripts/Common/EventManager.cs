/*
 * Connects triggers to actions through one shared EventManager. The MonoBehaviour bases register
 * their trigger and action in Awake, and RegisterTrigger subscribes Dispatch to each new trigger's
 * event. Each fired data object then goes to every registered action whose
 * SupportedTriggerDataTypes holds a type the data is an instance of, synchronously and on the
 * firing thread. Actions whose Unity owner has been destroyed are dropped, and actions registered
 * without an owner stay. Triggers and actions each have their own lock, and the actions run
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common
{
    public delegate void TriggerFiredDelegate(ITriggerData _data);

    public interface ITrigger
    {
        event TriggerFiredDelegate OnTriggerFired;
        IEnumerable<Type> EmittedTriggerDataTypes { get; }
    }

    public abstract class ATrigger : ITrigger
    {
        public event TriggerFiredDelegate OnTriggerFired;

        public abstract IEnumerable<Type> EmittedTriggerDataTypes { get; }

        /// <summary>
        /// Delivers at once, on the calling thread.
        /// </summary>
        protected void FireTrigger(ATriggerData _data)
        {
            OnTriggerFired?.Invoke(_data);
        }
    }

    public abstract class AAction
    {
        public abstract IEnumerable<Type> SupportedTriggerDataTypes { get; }

        protected abstract void OnTriggerFired(ITriggerData _data);

        public void FireTrigger(ITriggerData _data)
        {
            OnTriggerFired(_data);
        }
    }

    /// <summary>
    /// Joins every registered trigger to every registered action that supports the fired data's type.
    /// </summary>
    public class EventManager
    {
        private static readonly EventManager s_instance = new EventManager();
        public static EventManager Instance { get { return s_instance; } }

        private readonly HashSet<ITrigger> m_triggers = new HashSet<ITrigger>();
        /// <summary>
        /// Pairs each action with the owner passed to RegisterAction; a null owner means the action
        /// never expires.
        /// </summary>
        private readonly List<KeyValuePair<AAction, UnityEngine.Object>> m_actions = new List<KeyValuePair<AAction, UnityEngine.Object>>();

        /// <summary>
        /// A trigger registered twice is delivered once.
        /// </summary>
        public void RegisterTrigger(ITrigger _trigger)
        {
            lock (m_triggers)
            {
                if (m_triggers.Add(_trigger))
                {
                    _trigger.OnTriggerFired += Dispatch;
                }
            }
        }

        /// <summary>
        /// The action receives nothing more once its owner is destroyed.
        /// </summary>
        public void RegisterAction(AAction _action, UnityEngine.Object _owner = null)
        {
            lock (m_actions)
            {
                // Duplicates are matched by reference on the action, so a second registration with
                // another owner is ignored and the first owner is kept.
                if (!m_actions.Any(a => a.Key == _action))
                {
                    m_actions.Add(new KeyValuePair<AAction, UnityEngine.Object>(_action, _owner));
                }
            }
        }

        private void Dispatch(ITriggerData _data)
        {
            KeyValuePair<AAction, UnityEngine.Object>[] _actions;
            lock (m_actions)
            {
                // Unity's overloaded == reports a destroyed object as null while the reference is
                // still set, so this removes only actions whose owner was given and has since been
                // destroyed.
                m_actions.RemoveAll(a => !ReferenceEquals(a.Value, null) && a.Value == null);
                // Actions run on this copy outside the lock, so an action that registers another
                // does not change the array being walked.
                _actions = m_actions.ToArray();
            }

            foreach (var _action in _actions)
            {
                // The owner is checked again because it may have been destroyed since the copy was
                // taken. IsInstanceOfType accepts interfaces and base classes, so data of a class
                // implementing IKeyInputTriggerData reaches an action listing
                // typeof(IKeyInputTriggerData).
                if ((ReferenceEquals(_action.Value, null) || _action.Value != null)
                    && _action.Key.SupportedTriggerDataTypes.Any(t => t.IsInstanceOfType(_data)))
                {
                    try
                    {
                        _action.Key.FireTrigger(_data);
                    }
                    catch (Exception _exception)
                    {
                        // One failing action does not keep the data from the others.
                        Debug.LogException(_exception);
                    }
                }
            }
        }
    }

    public abstract class AMonoBehaviourTrigger : MonoBehaviour
    {
        protected abstract ATrigger Trigger { get; }

        /// <summary>
        /// Trigger is read here, before AAwake, so it must already return its object; a trigger
        /// that changes later is not registered.
        /// </summary>
        protected virtual void Awake()
        {
            EventManager.Instance.RegisterTrigger(Trigger);
            AAwake();
        }

        protected virtual void AAwake()
        {
        }
    }

    public abstract class AMonoBehaviourAction : MonoBehaviour
    {
        protected abstract AAction Action { get; }

        protected virtual void Awake()
        {
            EventManager.Instance.RegisterAction(Action, this);
            AAwake();
        }

        protected virtual void AAwake()
        {
        }
    }

    public abstract class AMonoBehaviourTriggerAction : MonoBehaviour
    {
        protected abstract ATrigger Trigger { get; }
        protected abstract AAction Action { get; }

        protected virtual void Awake()
        {
            EventManager.Instance.RegisterTrigger(Trigger);
            // Passing this as owner stops deliveries once the component is destroyed; the trigger
            // stays subscribed.
            EventManager.Instance.RegisterAction(Action, this);
            AAwake();
        }

        protected virtual void AAwake()
        {
        }
    }
}
