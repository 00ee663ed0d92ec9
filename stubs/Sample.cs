using UnityEngine;

public class Sample
{
    // A material, as scripts declared it before the rename.
    PhysicMaterial material = new PhysicMaterial();

    void TakeScreenshot(Transform transform)
    {
        var child = transform.FindChild("Child");
        Application.CaptureScreenshot("screenshot.png"); // still the old call
    }
}
