// Stand-in for UniFramework's Machine and Event modules: a state machine of nodes with a blackboard,
// and events delivered at once to the listeners added for the message's type.
using System;
using System.Collections.Generic;

namespace UniFramework.Machine
{
    public interface IStateNode
    {
        void OnCreate(StateMachine machine);
        void OnEnter();
        void OnUpdate();
        void OnExit();
    }

    public class StateMachine
    {
        readonly Dictionary<Type, IStateNode> nodes = new Dictionary<Type, IStateNode>();
        readonly Dictionary<string, object> blackboard = new Dictionary<string, object>();
        IStateNode currentNode;

        /// <summary>The owner is the component that updates the machine.</summary>
        public StateMachine(object owner)
        {
        }

        public void AddNode<TNode>() where TNode : IStateNode, new()
        {
            TNode node = new TNode();
            node.OnCreate(this);
            // Adding the same type twice replaces the node here, whereas UniFramework keeps the
            // first one and logs an error.
            nodes[typeof(TNode)] = node;
        }

        public void Run<TNode>() where TNode : IStateNode
        {
            ChangeState<TNode>();
        }

        public void ChangeState<TNode>() where TNode : IStateNode
        {
            currentNode?.OnExit();
            // A type never added throws KeyNotFoundException here, after the old node's OnExit has
            // run, whereas UniFramework logs an error and stays in the current state.
            currentNode = nodes[typeof(TNode)];
            currentNode.OnEnter();
        }

        public void Update()
        {
            currentNode?.OnUpdate();
        }

        public void SetBlackboardValue(string key, object value)
        {
            blackboard[key] = value;
        }

        public object GetBlackboardValue(string key) => blackboard.TryGetValue(key, out object value) ? value : null;
    }
}

namespace UniFramework.Event
{
    public interface IEventMessage
    {
    }

    public static class UniEvent
    {
        static readonly Dictionary<Type, List<Action<IEventMessage>>> listeners = new Dictionary<Type, List<Action<IEventMessage>>>();

        public static void AddListener(Type eventType, Action<IEventMessage> listener)
        {
            if (!listeners.ContainsKey(eventType))
                listeners[eventType] = new List<Action<IEventMessage>>();
            listeners[eventType].Add(listener);
        }

        public static void RemoveListener(Type eventType, Action<IEventMessage> listener)
        {
            if (listeners.ContainsKey(eventType))
                listeners[eventType].Remove(listener);
        }

        public static void SendMessage(IEventMessage message)
        {
            if (listeners.TryGetValue(message.GetType(), out List<Action<IEventMessage>> list))
            {
                foreach (Action<IEventMessage> listener in list.ToArray())
                    listener(message);
            }
        }
    }
}
