// Replacement for NodeCanvas's DialogueTree: actor parameters, and a walk that says statements, offers choices and waits for one.
using System;
using System.Collections.Generic;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public class DialogueTree : Graph
    {
        public class ActorParameter
        {
            public string name;
            public DialogueActor actor;

            public ActorParameter() { }
            public ActorParameter(string name) { this.name = name; }
            public ActorParameter(string name, DialogueActor actor) { this.name = name; this.actor = actor; }
        }

        // Raised for each statement said: the speaker's name and the text. The host prints it.
        public static event Action<string, string> Said;
        // Raised when a multiple choice waits for the player: the speaker's name and the option texts, in order.
        public static event Action<string, string[]> Offered;
        // Raised when a dialogue ends: the tree and whether it finished without error.
        public static event Action<DialogueTree, bool> Ended;

        // The dialogue being walked (or waiting on a choice), if any.
        public static DialogueTree currentDialogue { get; private set; }

        // Read by name through reflection (At.GetField(tree, "_actorParameters")); not private so that lookups on subclasses find it.
        internal List<ActorParameter> _actorParameters = new List<ActorParameter>();

        public List<ActorParameter> actorParameters { get { return _actorParameters; } }
        public DTNode currentNode { get; private set; }

        private const int StepLimit = 1000;
        private Action<bool> onFinish;
        private MultipleChoiceNode waitingChoice;
        private int[] offeredIndices;
        private Node next;
        private bool moved, walking;

        // Picks option N (0-based, in the order offered) of the dialogue waiting on a choice. False if none waits or N is out of range.
        public static bool Choose(int option)
        {
            DialogueTree tree = currentDialogue;
            return tree != null && tree.SelectOption(option);
        }

        public bool SelectOption(int option)
        {
            if (!isRunning || waitingChoice == null || waitingChoice != currentNode || offeredIndices == null) return false;
            if (option < 0 || option >= offeredIndices.Length) return false;
            int index = offeredIndices[option];
            waitingChoice = null;
            offeredIndices = null;
            Continue(index);
            return true;
        }

        public override void StartGraph(Component agent, IBlackboard parentBlackboard, Action<bool> callback)
        {
            if (isRunning) Stop(false);
            if (currentDialogue != null && currentDialogue != this && currentDialogue.isRunning) currentDialogue.Stop(false);
            base.StartGraph(agent, parentBlackboard, callback);
            onFinish = callback;
            currentDialogue = this;
            OnDialogueStarted();
            if (primeNode == null || !allNodes.Contains(primeNode)) { Debug.LogError("Dialogue '" + name + "' has no start node."); Stop(false); return; }
            Go(primeNode);
        }

        protected virtual void OnDialogueStarted() { }

        // Follows output link N of the current node; a missing link ends the dialogue.
        public void Continue(int index = 0)
        {
            if (!isRunning) return;
            Node from = currentNode;
            if (from == null || index < 0 || index >= from.outConnections.Count) { Stop(true); return; }
            Go(from.outConnections[index].targetNode);
        }

        public override void Stop(bool success = true)
        {
            if (!isRunning) return;
            base.Stop(success);
            next = null;
            waitingChoice = null;
            offeredIndices = null;
            currentNode = null;
            if (currentDialogue == this) currentDialogue = null;
            Action<bool> callback = onFinish;
            onFinish = null;
            Ended?.Invoke(this, success);
            callback?.Invoke(success);
        }

        // Walks node after node in a loop (nodes that continue from inside OnExecute only name the next one), until a node waits or the tree stops.
        private void Go(Node node)
        {
            next = node;
            moved = true;
            if (walking) return;
            walking = true;
            try
            {
                int steps = 0;
                while (isRunning && next != null)
                {
                    if (++steps > StepLimit) { Debug.LogError("Dialogue '" + name + "' looped without waiting for a choice."); Stop(false); break; }
                    DTNode current = next as DTNode;
                    next = null;
                    moved = false;
                    if (current == null || !allNodes.Contains(current)) { Stop(false); break; }
                    currentNode = current;
                    Status status = current.Execute(current.ResolveAgent(), blackboard);
                    if (!isRunning || moved) continue;
                    if (status == Status.Success) Continue(0);
                    else if (status == Status.Failure || status == Status.Error) Stop(false);
                }
            }
            finally { walking = false; }
        }

        internal string SpeakerName(string actorName)
        {
            if (!string.IsNullOrEmpty(actorName)) return actorName;
            if (_actorParameters.Count > 0)
            {
                ActorParameter first = _actorParameters[0];
                if (!string.IsNullOrEmpty(first.name)) return first.name;
                if (first.actor != null) return first.actor.actorName;
            }
            return agent != null ? agent.name : "";
        }

        internal Component ActorFor(string actorName)
        {
            if (!string.IsNullOrEmpty(actorName))
                foreach (ActorParameter p in _actorParameters)
                    if (p.name == actorName && p.actor != null) return p.actor;
            return agent;
        }

        internal void Say(string actorName, string text)
        {
            Said?.Invoke(SpeakerName(actorName), text ?? "");
        }

        internal void Offer(MultipleChoiceNode node, string actorName, string[] texts, int[] indices)
        {
            waitingChoice = node;
            offeredIndices = indices;
            Offered?.Invoke(SpeakerName(actorName), texts);
        }

        protected override void OnDuplicated()
        {
            var copies = new List<ActorParameter>();
            foreach (ActorParameter p in _actorParameters) copies.Add(new ActorParameter(p.name, p.actor));
            _actorParameters = copies;
            currentNode = null;
            waitingChoice = null;
            offeredIndices = null;
            onFinish = null;
            next = null;
            moved = walking = false;
        }
    }
}
