/*
 * Declares an empty Unity component with no fields or methods of its own.
 */
using UnityEngine;

public class LocalDBForWeb : MonoBehaviour
{
}
