/*
 * Keeps an optional non-negative int behind a string property so that a text box can bind to it.
 * The Value setter parses the text it is given. It ignores text that is unparsable, negative or
 * unchanged, clears the value on null or empty input, and raises change events for "Value" and
 * then "IntValue". Equality, hashing and ordering all use the same stored number, and an empty
 * value sorts before any number. The constructors and the implicit conversion read or write that
 * same field directly.
 */
#pragma warning disable 1591

using System;
using System.Linq;

using System.ComponentModel;
using System.Windows;

namespace calbelor.common.UIUtils
{
    // why not object?
    // https://stackoverflow.com/questions/6879612/is-it-possible-to-create-a-generic-nullable-in-c-sharp

    // required to use as dependency property!

    // https://docs.microsoft.com/en-us/dotnet/standard/base-types/how-to-implement-property-change-notification


    // can return empty string
    // when set and the original value is the same - no notification is issued
    // so this object can accept textbox content change events and set only if
    // binding uses LostFocus mode


    // this type implements comparison to make is workable in lists
    // but the main goal of this type is to make textbox content
    // settable with the similar level of abstraction as in the original dataform
   

    public class UnsignedIntString : INotifyPropertyChanged, IComparable

    {

        public event PropertyChangedEventHandler PropertyChanged;


       /// <summary>
       /// These arguments are cached and shared by every instance, and their names must match the
       /// property names for bindings to refresh.
       /// </summary>
       static readonly PropertyChangedEventArgs ContentPropertyChangedEventArgs = 
            new PropertyChangedEventArgs("IntValue");
        static readonly PropertyChangedEventArgs ValuePropertyChangedEventArgs =
            new PropertyChangedEventArgs("Value");

        public int? IntValue // usingit as a Value replacement
        {
            get
            {
                return __Content;
            }
        }

        public string Value // view-model friendly interface to the value
        {

            get
            {
                // An empty value shows as a blank text box.
                if (__Content == null) return "";
                return __Content.ToString();
            }

            set
            {

                // Whitespace-only text is not treated as empty here; it reaches TryParse, fails,
                // and is ignored.
                if ((value != null) && (value != ""))
                {


                    int val;
                    // Text that fails to parse, such as "abc" or a number beyond int range, leaves
                    // the value unchanged and raises no event. Surrounding spaces and a leading
                    // "+" are accepted, so " +12 " becomes 12.
                    if (int.TryParse(value, out val))
                    {

                        // With 12 stored, setting "012" parses to 12 and raises nothing, so the
                        // text box keeps "012" until it is rebound.
                        if ((__Content == null) || (((int)__Content) != val))
                        {
                            // "-5" parses but is dropped here, so negative text never replaces the
                            // current value.
                            if (0 <= val)
                            {
                                __Content = val;

                                PropertyChanged?.Invoke(this, ValuePropertyChangedEventArgs);
                                PropertyChanged?.Invoke(this, ContentPropertyChangedEventArgs);

                            }
                        }
                    }

                }
                else
                {
                    // Clearing a value that is already empty raises no event.
                    if (__Content != null)
                    {
                        __Content = null;

                        PropertyChanged?.Invoke(this, ValuePropertyChangedEventArgs);
                        PropertyChanged?.Invoke(this, ContentPropertyChangedEventArgs);
   
                    }
                }

            }
        }

        public override bool Equals(object obj)
        {
            if ((obj == null) || (!(obj is UnsignedIntString)))
            {
                return false;
            }

            var o = (UnsignedIntString)obj;
            // Comparing int? values with == is true when both are empty or both hold the same
            // number.
            return (__Content == o.__Content);
        }

        public override int GetHashCode()
        {
            if (__Content != null)
            {
                // The number is its own hash, so an empty value and 0 both hash to 0 even though
                // they are not equal.
                return (int)__Content;
            }

            return 0;
        }

        public override string ToString()
        {
            return Value;
        }


        //  IComparable: treat nulls as smallest values

        public int CompareTo(object obj)
        {
            int? x;
            // A null argument or an argument of another type is compared as if it were an empty
            // value, instead of throwing.
            if ((obj == null) || (!(obj is UnsignedIntString)))
            {
                x = null;
            }
            else
            {
                x = ((UnsignedIntString)obj).__Content;
            }


            if (
                ((__Content == null) && (x == null)) 
                 )
            {
                return 0;
            }


            if ((__Content == null) && (x != null))
            {
                return -1;
            }

            if ((__Content != null) && (x == null))
            {
                return 1;
            }


            // Both values are present here. For example, 3 against 7 returns -1.
            int y = (int)__Content;
            int z = (int)x;

            if (y == z)
            {
                return 0;
            }
            else if (y > z)
            {
                return 1;

            }
            else
            {
                return -1;
            }


        }


    

        // nullable unsigned int

        public static implicit operator int?(UnsignedIntString val)
        {
            // The field is read directly, so val must not be null.
            return val.__Content; // view-model friendly direct read of the value
        }

        int? __Content;

        public UnsignedIntString()
        {

        }

        /// <summary>
        /// A negative number throws ArgumentOutOfRangeException, while 0 is accepted.
        /// </summary>
        public UnsignedIntString(int? from)
        {
            if (from == null)
            {
                __Content = null;
            }
            else  if (0 <= from)
            {
                __Content = from;
            }
            else
            {
                throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Non-null text goes through the Value setter, so invalid or negative text leaves the
        /// value empty instead of throwing.
        /// </summary>
        public UnsignedIntString(string from)
        {
            if (from == null)
            {
                __Content = null;
            }
            else Value = from;
        }

    }
}
