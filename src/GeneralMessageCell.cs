/*
 * Adds nothing to NewPopsMessageCell; it serves only as its own component type.
 */
using UnityEngine;
using UnityEngine.UI;

public class GeneralMessageCell : NewPopsMessageCell {

}
