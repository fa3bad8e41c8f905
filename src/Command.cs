using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Dali.DcaApp
{
	#region Class Command
	/// <summary>
	/// A routed command whose handlers are bound by naming convention: field "X" uses the methods "X_Execute" and "X_CanExecute".
	/// </summary>
	public class Command : RoutedUICommand
	{
		#region Constructor
		private Command(string theName, InputGestureCollection theGestures)
			: base(theName, theName, typeof(Command), theGestures)
		{
		}
		#endregion Constructor

		#region Public methods
		/// <summary>
		/// Makes a command; it gets a key gesture only when a key is given.
		/// </summary>
		public static Command Create(string theName, ModifierKeys theModifiers = ModifierKeys.None, Key theKey = Key.None)
		{
			var gestures = new InputGestureCollection();
			if (theKey != Key.None)
			{
				gestures.Add(new KeyGesture(theKey, theModifiers));
			}

			return new Command(theName, gestures);
		}

		/// <summary>
		/// Binds each public static Command field of the element's class to the element's methods
		/// "&lt;Field&gt;_Execute" and "&lt;Field&gt;_CanExecute" (public or not); a field without _Execute gets no binding.
		/// </summary>
		public static void RegisterBindings(UIElement theElement)
		{
			foreach (FieldInfo field in theElement.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				var command = field.GetValue(null) as Command;
				var execute = (ExecutedRoutedEventHandler) FindHandler(theElement, field.Name + "_Execute", typeof(ExecutedRoutedEventHandler));
				if (command == null || execute == null || IsBound(theElement, command))
				{
					continue;
				}

				var canExecute = (CanExecuteRoutedEventHandler) FindHandler(theElement, field.Name + "_CanExecute", typeof(CanExecuteRoutedEventHandler));
				theElement.CommandBindings.Add(new CommandBinding(command, execute, canExecute));
			}
		}
		#endregion Public methods

		#region Private methods
		private static Delegate FindHandler(UIElement theElement, string theName, Type theHandlerType)
		{
			MethodInfo method = theElement.GetType().GetMethod(theName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			return method == null ? null : Delegate.CreateDelegate(theHandlerType, theElement, method, false);
		}

		private static bool IsBound(UIElement theElement, Command theCommand)
		{
			foreach (CommandBinding binding in theElement.CommandBindings)
			{
				if (binding.Command == theCommand)
				{
					return true;
				}
			}

			return false;
		}
		#endregion Private methods
	}
	#endregion Class Command
}
