/*
 * Lets a XAML entry opt into digit-only input through the attached AttachBehavior property.
 * Turning it on adds an IntValidationBehavior to the entry and turning it off removes one. While
 * attached, the behavior reverts every text change that brings in a non-digit character.
 */
using System.Linq;
using Xamarin.Forms;

namespace TelroDor.Models
{
    /// <summary>
    /// Keeps an entry to digits only: a change that brings in anything else is undone.
    /// </summary>
    public class IntValidationBehavior : Behavior<Entry>
    {
        public static readonly BindableProperty AttachBehaviorProperty =
            BindableProperty.CreateAttached("AttachBehavior", typeof(bool), typeof(IntValidationBehavior), false, propertyChanged: OnAttachBehaviorChanged);

        public static bool GetAttachBehavior(BindableObject view)
        {
            return (bool)view.GetValue(AttachBehaviorProperty);
        }

        public static void SetAttachBehavior(BindableObject view, bool value)
        {
            view.SetValue(AttachBehaviorProperty, value);
        }

        static void OnAttachBehaviorChanged(BindableObject view, object oldValue, object newValue)
        {
            // A value set on anything but an Entry is ignored.
            if (!(view is Entry entry))
                return;

            if ((bool)newValue)
            {
                entry.Behaviors.Add(new IntValidationBehavior());
            }
            else
            {
                // Only the first IntValidationBehavior found is removed.
                var toRemove = entry.Behaviors.FirstOrDefault(b => b is IntValidationBehavior);
                if (toRemove != null)
                    entry.Behaviors.Remove(toRemove);
            }
        }

        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnEntryTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {
            // Empty text is let through so the entry can be cleared, while signs and separators
            // such as '-' or '.' are rejected. Restoring the old text raises TextChanged again,
            // and that change passes because the old text held only digits. char.IsDigit also
            // accepts non-ASCII decimal digits.
            if (!string.IsNullOrEmpty(args.NewTextValue) && !args.NewTextValue.All(char.IsDigit))
                ((Entry)sender).Text = args.OldTextValue;
        }
    }
}
