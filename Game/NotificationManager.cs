/*
 * Declares an empty component that holds no state and defines no behavior.
 */
using UnityEngine;

public class NotificationManager : MonoBehaviour
{
}
