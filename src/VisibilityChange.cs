/*
 * Toggles the first child of this object on and off; Awake needs at least one child, or GetChild
 * throws.
 */
using UnityEngine;

public class VisibilityChange : MonoBehaviour
{
    private bool visible = true;
    private GameObject holder;

    void Awake()
    {
        Init();
    }

    private void Init()
    {
        holder = this.transform.GetChild(0).gameObject;
    }

    public void OnVisibilityChanged() 
    {
        visible = !visible;
        holder.SetActive(visible);
    }
}
