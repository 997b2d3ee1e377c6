/*
 * Keeps a single instance across scene loads. The first to wake stores itself in Instance, and
 * later copies destroy their own GameObject.
 */
using UnityEngine;

public class PelderaMonoBehaviour : MonoBehaviour
{
    public static PelderaMonoBehaviour Instance { get; private set; }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
