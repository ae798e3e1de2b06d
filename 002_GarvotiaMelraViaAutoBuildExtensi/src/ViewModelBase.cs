/*
 * Gives view models property-change notification, either by caller member name or by a property
 * lambda, plus a cached check for running inside a XAML designer.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using System.Windows;
using System;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	public class ViewModelBase : INotifyPropertyChanged
	{
		private static bool? s_isInDesignMode;

		public bool IsInDesignMode { get { return IsInDesignModeStatic; } }

		public static bool IsInDesignModeStatic
		{
			get
			{
				if (!s_isInDesignMode.HasValue)
				{
					var prop = DesignerProperties.IsInDesignModeProperty;
					// Uses the default value of the designer's IsInDesignMode property for
					// FrameworkElement, read once and then cached in the static field for the life
					// of the process.
					s_isInDesignMode = (bool)DependencyPropertyDescriptor.FromProperty(prop, typeof(FrameworkElement)).Metadata.DefaultValue;
				}
				return s_isInDesignMode.Value;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		[NotifyPropertyChangedInvocator]
		protected void OnPropertyChanged<T>([NotNull] Expression<Func<T>> propertyExpression)
		{
			var propertyName = GetPropertyName(propertyExpression);
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		[NotNull]
		protected string GetPropertyName<T>([NotNull] Expression<Func<T>> propertyExpression)
		{
			if (propertyExpression == null)
			{
				throw new ArgumentNullException("propertyExpression");
			}

			var body = propertyExpression.Body as MemberExpression;
			if (body == null)
			{
				throw new ArgumentException("Invalid argument", "propertyExpression");
			}

			var property = body.Member as PropertyInfo;
			if (property == null)
			{
				throw new ArgumentException("Argument is not a property", "propertyExpression");
			}

			return property.Name;
		}
	}
}
