/*
 * Builds routed UI commands and wires them to handler methods by naming convention. Create makes a
 * command whose name is the text with spaces replaced by underscores, with at most one key
 * gesture. RegisterBindings scans an element's own public static Command fields and, for each,
 * looks up non-public instance methods named after the field with the suffixes _Execute and
 * _CanExecute. It adds a CommandBinding when at least one of them exists. Every call adds a fresh
 * set of bindings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Dalie64.DcaApp
{
    public class Command : RoutedUICommand
    {
        public Command(string aText, string aName, Type aOwnerType, InputGestureCollection aInputGestures)
            : base(aText, aName, aOwnerType, aInputGestures)
        {
        }

        public static Command Create(string aText,ModifierKeys aModifierKeys = ModifierKeys.None, Key aKey = Key.None)
        {
            // For example, the text "Run Test" gives the name "Run_Test".
            string name = aText.Replace(' ', '_');
            InputGestureCollection gestures = null;
            // A gesture needs both a modifier and a key, so a key passed with ModifierKeys.None,
            // such as F5 alone, produces no gesture at all.
            if (aModifierKeys != ModifierKeys.None  &&  aKey != Key.None)
            {
                gestures = new InputGestureCollection() { new KeyGesture(aKey, aModifierKeys) };
            }
            return new Command(aText, name, typeof(Command), gestures);
        }

        protected static Delegate GetDelegate(Object aObj, string aMethodName, Type aDelegateType)
        {
            // These flags match only non-public instance methods declared on the runtime type
            // itself, so public or inherited handlers are not found, and two overloads with the
            // same name make GetMethod throw AmbiguousMatchException.
            var method = aObj.GetType().GetMethod(aMethodName, 
                System.Reflection.BindingFlags.DeclaredOnly |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            if (method != null)
                return Delegate.CreateDelegate(aDelegateType, aObj, method);
            else
                return null;
        }

        public static void RegisterBindings(FrameworkElement aWindow)
        {
            // The field name, not the command's own Name, drives handler lookup: a field
            // CmdFuncTest maps to CmdFuncTest_Execute and CmdFuncTest_CanExecute. Only fields
            // declared on the element's concrete type are scanned.
            var cmds = from cmd in aWindow.GetType().GetFields(
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.DeclaredOnly)
                       where cmd.FieldType == typeof(Command) ||
                             cmd.FieldType.IsSubclassOf(typeof(Command))
                       select cmd;
            foreach (var cmd in cmds)
            {
                string methodName = cmd.Name;
                // The fields are static, so the element passed to GetValue is ignored.
                Command command = (Command)cmd.GetValue(aWindow);
                ExecutedRoutedEventHandler executeHandler = 
                    (ExecutedRoutedEventHandler)GetDelegate(aWindow, methodName + "_Execute", typeof(ExecutedRoutedEventHandler));
                CanExecuteRoutedEventHandler canExecuteHandler = 
                    (CanExecuteRoutedEventHandler)GetDelegate(aWindow, methodName + "_CanExecute", typeof(CanExecuteRoutedEventHandler));
                // A binding is added even when only one of the two handlers was found; the missing
                // one is passed as null.
                if (executeHandler != null || canExecuteHandler != null)
                {
                    CommandBinding cmdBinding = new CommandBinding(command, executeHandler, canExecuteHandler);
                    aWindow.CommandBindings.Add(cmdBinding);
                }
            }
        }
    }
}
