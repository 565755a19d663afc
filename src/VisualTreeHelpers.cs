/*
 * Searches the WPF visual tree through VisualTreeHelper. It can walk upward from an element to an
 * ancestor of a given type, optionally matching a reference or a Name, or search downward depth
 * first for the first descendant of a type, optionally with a given Name. Every method returns
 * null when nothing matches.
 */
using System.Windows;
using System.Windows.Media;


namespace SP48
{
    public class VisualTreeHelpers
    {
        /// <summary>
        /// Starts at the parent, so current itself is never returned, even when it is a T.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            current = VisualTreeHelper.GetParent(current);

            while (current != null)
            {
                if (current is T)
                {
                    return (T)current;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }  


        /// <summary>
        /// Unlike the overload above, this one checks current itself first. It returns only an
        /// element that is the same reference as lookupItem, so it reports whether lookupItem is
        /// current or one of its ancestors.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject current, T lookupItem) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T)
                {
                    if (current == lookupItem) return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }


        /// <summary>
        /// Checks current itself first. With a name, only a T whose FrameworkElement Name matches
        /// is returned; with a null or empty name, the nearest T is returned.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject current, string parentName) where T : DependencyObject
        {
            while (current != null)
            {
                if (!string.IsNullOrEmpty(parentName))
                {
                    var frameworkElement = current as FrameworkElement;
                    if (current is T && frameworkElement != null && frameworkElement.Name == parentName)
                    {
                        return (T)current;
                    }                  
                }
                else
                {
                    if (current is T) return (T)current;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }


        /// <summary>
        /// Searches depth first in child order. A non-T child is searched into, a T child with the
        /// wrong name is also searched into, and the first match stops the loop. With a null or
        /// empty name, the first T found is returned without looking inside it.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);                
              
                if (!(child is T))
                {                   
                    foundChild = FindChild<T>(child, childName);
                    if (foundChild != null) break;
                }
                else
                {                                       
                    if (!string.IsNullOrEmpty(childName))
                    {
                        var frameworkElement = child as FrameworkElement;
                        if (frameworkElement != null && frameworkElement.Name == childName)
                        {
                            foundChild = (T)child;
                            break;
                        }
                        else
                        {
                            foundChild = FindChild<T>(child, childName);
                            if (foundChild != null) break;
                        }

                    }
                    else
                    {
                        foundChild = (T)child;
                        break;
                    }                   
                }
            }

            return foundChild;
        }

        /// <summary>
        /// Returns the first T in depth-first order. A T child is returned at once without
        /// searching its own children, and each earlier sibling's subtree is searched before later
        /// siblings.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (!(child is T))
                {                    
                    foundChild = FindChild<T>(child);
                    if (foundChild != null) break;
                }
                else
                {                                  
                    foundChild = (T)child;
                    break;                    
                }
            }

            return foundChild;
        }


    }

}
