using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace XTRemote;

/// <summary>
///     A set of DependencyObject extensions.
/// </summary>
public static class DependecyObjectExtension {
	/// <summary>
	///     Returns the parent object of the dependency object.
	/// </summary>
	/// <param name="element">The dependency object to inspect.</param>
	public static DependencyObject GetParent(DependencyObject element) {
		// Popups are crossed by jumping to their PlacementTarget.
		return GetParent(element, true);
	}

	/// <summary>
	///     Returns the parent object that is of a type that inherits from the parent type.
	/// </summary>
	/// <typeparam name="T">The type of the parent object.</typeparam>
	/// <param name="startingObject">The dependency object to inspect.</param>
	public static T? FindParent<T>(DependencyObject? startingObject) where T : DependencyObject {
		return FindParent<T>(startingObject, false, null);
	}

	/// <summary>
	///     Returns the parent object that is of a type that inherits from the parent type.
	///     Offers automatic, or manual check for the starting object.
	/// </summary>
	/// <typeparam name="T">The type of the parent object.</typeparam>
	/// <param name="startingObject">The dependency object to inspect.</param>
	/// <param name="checkStartingObject">
	///     If TRUE (false is the default) the find routine starts in
	///     <paramref
	///         name="startingObject" />
	///     , otherwise in its parent.
	/// </param>
	public static T? FindParent<T>(this DependencyObject startingObject, bool checkStartingObject = false) where T : DependencyObject {
		return FindParent<T>(startingObject, checkStartingObject, null);
	}

	/// <summary>
	///     Returns the parent object (and not just any DependencyObject) that is of a type that inherits from the parent type.
	/// </summary>
	/// <typeparam name="T">The type of the parent object.</typeparam>
	/// <param name="startingObject">The dependency object to inspect.</param>
	/// <param name="checkStartingObject">Indicates whether the starting object should be checked first.</param>
	/// <param name="additionalCheck">A function with additional checks that can be used in the find procedure.</param>
	public static T? FindParent<T>(DependencyObject startingObject, bool checkStartingObject, Func<T, bool>? additionalCheck) where T : DependencyObject {
		// By default the walk begins at the parent, so startingObject itself is never returned
		// unless checkStartingObject is set.
		DependencyObject? currentObject = checkStartingObject ? startingObject : GetParent(startingObject, true);

		while (currentObject != null) {
			if (currentObject is T parent) {
				if (additionalCheck == null) {
					return parent;
				}
				// A T that fails the check does not end the search; the walk keeps climbing past
				// it.
				if (additionalCheck(parent)) {
					return parent;
				}
			}
			currentObject = GetParent(currentObject, true);
		}

		return default;
	}

	/// <summary>
	///     Returns the first child that is of the supplied parent type.
	/// </summary>
	/// <typeparam name="T">The type of the parent object.</typeparam>
	/// <param name="parent">The parent object to inspect.</param>
	public static T? FindChild<T>(DependencyObject parent) where T : DependencyObject {
		return FindChild<T>(parent, null);
	}

	/// <summary>
	///     Returns the first child that is of the supplied parent type, and has additional characteristics that are supplied by the function's parameter.
	///     that is of a type that inherits from the parent type.
	/// </summary>
	/// <typeparam name="T">The type of the parent object.</typeparam>
	/// <param name="parent">The parent object to inspect.</param>
	/// <param name="additionalCheck">The function that checks the additional characteristics of the child object.</param>
	public static T? FindChild<T>(DependencyObject parent, Func<T, bool>? additionalCheck) where T : DependencyObject {
		// Direct children are all tested before any recursion, so a match at this level beats a
		// deeper one. Below that, each child's subtree is searched in full before the next
		// child's. The parent itself is never tested.
		int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

		for (int i = 0; i < childrenCount; ++i) {
			if (VisualTreeHelper.GetChild(parent, i) is T childObject) {
				if (additionalCheck == null) {
					return childObject;
				}
				if (additionalCheck(childObject)) {
					return childObject;
				}
			}
		}

		for (int i = 0; i < childrenCount; ++i) {
			T? childObject = FindChild<T>(VisualTreeHelper.GetChild(parent, i), additionalCheck);
			if (childObject != null) {
				return childObject;
			}
		}

		return default;
	}

	/// <summary>
	///     Returns the first child that is of the supplied parent type and has the same name as the supplied name.
	/// </summary>
	/// <typeparam name="T">The type of the parent object.</typeparam>
	/// <param name="parent">the parent object to inspect.</param>
	/// <param name="name">The name that the object searched for has.</param>
	public static T? FindChild<T>(DependencyObject parent, string? name) where T : FrameworkElement {
		int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

		for (int i = 0; i < childrenCount; ++i) {
			// Only T instances are compared. The name comparison is ordinal and case-sensitive,
			// and a null name takes the first T found.
			if (VisualTreeHelper.GetChild(parent, i) is T childObject) {
				if (name == null) {
					return childObject;
				}

				if (childObject.Name == name) {
					return childObject;
				}
			}
		}

		for (int i = 0; i < childrenCount; ++i) {
			T? childObject = FindChild<T>(VisualTreeHelper.GetChild(parent, i), name);
			if (childObject != null) {
				return childObject;
			}
		}

		return default;
	}

	/// <summary>
	///     Indicates whether the given element is descending from supplied parent.
	///     Checks in popup too.
	/// </summary>
	/// <param name="element">The element to <see langword="check" /></param>
	/// <param name="parent">The parent</param>
	public static bool IsDescendantOf(DependencyObject element, DependencyObject parent) {
		return IsDescendantOf(element, parent, true);
	}

	/// <summary>
	///     Indicates whether the given element is descending from supplied parent.
	/// </summary>
	/// <param name="element">The element to <see langword="check" /></param>
	/// <param name="parent">The parent</param>
	/// <param name="recurseIntoPopup"><see langword="true" />: recurses inside popup too.</param>
	public static bool IsDescendantOf(DependencyObject? element, DependencyObject parent, bool recurseIntoPopup) {
		while (element != null) {
			// Reference comparison, so an element counts as a descendant of itself.
			if (element == parent)
				return true;

			element = GetParent(element, recurseIntoPopup);
		}

		return false;
	}

	/// <summary>
	///     Returns the parent object of the element.
	/// </summary>
	/// <param name="element">The element to check.</param>
	/// <param name="recurseIntoPopup">
	///     <see langword="true" />: when popup is found, returns its PlacementTarget.
	/// </param>
	static DependencyObject? GetParent(DependencyObject? element, bool recurseIntoPopup) {
		// Popup content sits in its own visual tree, so the walk jumps to the PlacementTarget. A
		// popup without one falls through to its ordinary parents.
		if (recurseIntoPopup && element is Popup { PlacementTarget: { } popupPlacementTarget }) {
			return popupPlacementTarget;
		}

		var visual = element as Visual;
		// Only Visual objects have a visual parent; content elements go straight to the logical
		// fallback below.
		DependencyObject? parentObject = visual == null ? null : VisualTreeHelper.GetParent(visual);

		if (parentObject != null) {
			return parentObject;
		}
		// Outside the visual tree, the logical parent is preferred and the templated parent is
		// used only when it is null. Any other object type has no parent here and ends the walk.
		switch (element) {
			case FrameworkElement frameworkElement: {
					// if not part of visual tree --> maybe FE part of VisualBrush?
					DependencyObject? parent = frameworkElement.Parent;
					return parent ?? frameworkElement.TemplatedParent;
				}
			case FrameworkContentElement frameworkContentElement: {
					DependencyObject? parent = frameworkContentElement.Parent;
					return parent ?? frameworkContentElement.TemplatedParent;
				}
		}

		return null;
	}

	/// <summary>
	///     Special debug function to write the visual tree to the debug window.
	/// </summary>
	/// <param name="parent">The parent UI element to start the scan from.</param>
	[Conditional("DEBUG")]
	public static void WriteVisualTree(this FrameworkElement parent) {
		// Calls to this method are removed from builds without DEBUG defined.
		string name = parent.GetType().Name + (string.IsNullOrEmpty(parent.Name) ? string.Empty : ": " + parent.Name);
		WriteVisualTree(parent, 2);
	}

	static void WriteVisualTree(this FrameworkElement parent, int indent) {
		// Only FrameworkElement children are visited; any other child and its whole subtree are
		// skipped. Indent grows by two per level.
		int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

		for (int i = 0; i < childrenCount; ++i)
			if (VisualTreeHelper.GetChild(parent, i) is FrameworkElement childObject) {
				string name = childObject.GetType().Name +
						(string.IsNullOrEmpty(childObject.Name) ? string.Empty : ": " + childObject.Name);
				WriteVisualTree(childObject, indent + 2);
			}
	}
}
