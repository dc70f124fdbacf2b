/*
 * Adds no members to InputFieldCell, giving a distinct component type to attach.
 */
using UnityEngine;

public class MultiLineInputFieldCell : InputFieldCell
{
}
