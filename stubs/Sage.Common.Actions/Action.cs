// Stand-in for the outside actions library (Sage.Common.Actions): an action is one step of a
// mapping or rendering; an action processor has every action emit its IL into one method that
// then runs against a source, a target and a context.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Sage.Common.Metadata.Model;

namespace Sage.Common.Actions
{
    public abstract class Action
    {
        private static int _iLastId;
        private readonly int _iId = Interlocked.Increment(ref _iLastId);

        /// <summary>Identifies the action within the running process (see Actions.FindAction).</summary>
        public int Id
        {
            get { return _iId; }
        }

        /// <summary>The actions nested in this one, or null.</summary>
        public Action[] Children { get; internal set; }

        public void SetMetaData(ISMERuntimeObjectProperty metaData)
        {
            OnSetMetadata(metaData);
        }

        internal void LoadAttribute(string name, string value)
        {
            OnLoadAttribute(name, value);
        }

        /// <summary>Emits the action: begin stage, content stage, the children, end stage.</summary>
        internal void Process(ISourceObjectActionBuilder source, IObjectActionBuilder target)
        {
            OnBeginProcess(source, target);
            OnProcess(source, target);
            if (Children != null)
                foreach (Action child in Children)
                    child.Process(source, target);
            OnEndProcess(source, target);
        }

        protected virtual void OnLoadAttribute(string name, string value)
        {
        }

        protected virtual void OnSetMetadata(ISMERuntimeObjectProperty metaData)
        {
        }

        protected virtual void OnBeginProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
        {
        }

        protected virtual void OnProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
        {
        }

        protected virtual void OnEndProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
        {
        }
    }

    /// <summary>Copies the source's property Source into the target's property Target.</summary>
    public class AssignAction : Action
    {
        public string Source { get; set; }
        public string Target { get; set; }

        protected override void OnProcess(ISourceObjectActionBuilder source, IObjectActionBuilder target)
        {
            Type type = source.PushValue(Source);
            ((ITargetObjectActionBuilder)target).SetValue(this, type, Target);
        }
    }

    /// <summary>A list of actions.</summary>
    public class Actions : IEnumerable<Action>
    {
        private readonly Action[] _oActions;

        public Actions(Action[] actions)
        {
            _oActions = actions;
        }

        public Action[] Array
        {
            get { return _oActions; }
        }

        /// <summary>The action (at any depth) with the given id, or null.</summary>
        public Action FindAction(int id)
        {
            return FindAction(_oActions, id);
        }

        private static Action FindAction(Action[] actions, int id)
        {
            if (actions != null)
                foreach (Action action in actions)
                {
                    Action found = action.Id == id ? action : FindAction(action.Children, id);
                    if (found != null)
                        return found;
                }
            return null;
        }

        public IEnumerator<Action> GetEnumerator()
        {
            return ((IEnumerable<Action>)_oActions).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Named by a using alias of the presentation actions; nothing of it is used.</summary>
    public static class Resolve
    {
    }
}
