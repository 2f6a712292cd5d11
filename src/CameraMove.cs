/*
 * Top-down camera controller attached to a camera whose parent acts as a boom arm. The mouse wheel
 * changes a clamped target orthographic size, which a coroutine eases toward. Holding the right
 * mouse button pans the parent along its own forward and right axes with a DOTween move. aimPos
 * and aimOrthographicSize hold the goals, so input accumulates even while a tween or zoom is still
 * running.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CameraMove : MonoBehaviour
{
    [SerializeField] private float Speed = 100;
    [SerializeField] private float sensitivity = 1f;
    // 摄像机上下平滑
    Vector3 aimPos = new Vector3(0,0,0);
    // 摄像机组件
    private Camera _camera;
    /// <summary>
    /// The parent is moved for panning, so the camera needs a parent or Awake throws.
    /// </summary>
    private Transform parent; // 摆臂
    // 摄像机正交大小
    private float aimOrthographicSize;
    private void Awake()
    {
        _camera = GetComponent<Camera>();
        parent = transform.parent;
        _camera.orthographicSize = 6;
        aimOrthographicSize = _camera.orthographicSize;
        // Starting from the parent's current local position keeps the first pan from jumping.
        aimPos = parent.localPosition;
    }
    private void Update()
    {
        //视角拉伸
        if (Input.GetAxis("Mouse ScrollWheel") != 0)
        {
            var amount = Input.GetAxis("Mouse ScrollWheel");
            float lastSize = aimOrthographicSize;
            // Scrolling forward gives a positive amount and shrinks the size, which zooms in. For
            // example, size 6 with amount 0.1 becomes 6 - 0.2 = 5.8, kept within 1 to 15.
            aimOrthographicSize = Mathf.Clamp(aimOrthographicSize - amount * 2, 1, 15);
            //设置停止所有协程，防止冲突
            StopAllCoroutines();
            //开启动画协程，平滑相机拉近/拉远
            StartCoroutine(SmoothCameraZoom(aimOrthographicSize, 0.15f));
            //调整摄像机平移速度，使速度更符合使用体验
            Speed -= (lastSize - aimOrthographicSize) * 5;
        }
        //视角平移
        //判定鼠标右键按下，采用GetMouseButton
        if (Input.GetMouseButton(1))
        {
            // GetAxis returns the mouse movement for this frame, so holding still while the button
            // is down gives zero and no move.
            float mouseX = Input.GetAxis("Mouse X");
            float mouseY = Input.GetAxis("Mouse Y");

            // 检查鼠标输入是否超出安全范围
            if (Mathf.Abs(mouseY) > 10f || Mathf.Abs(mouseX) > 10f)
            {
                // 如果输入超出安全范围，不执行移动操作
                return;
            }

            //摄像机平移
            aimPos -= (mouseY * parent.forward + mouseX * parent.right) * Time.deltaTime * Speed*sensitivity/2f;
            // Each frame starts a new 0.15 s tween toward the accumulated aimPos, so rapid drags
            // retarget instead of queueing offsets.
            parent.DOLocalMove(aimPos, 0.15f).SetEase(Ease.OutExpo);
        }
    }
    /// <summary>
    /// SmoothDamp is driven for at least duration seconds, with the same value as its smooth time,
    /// and on until the size is within 0.01 of the target.
    /// </summary>
    private IEnumerator SmoothCameraZoom(float targetSize, float duration)
    {
        float currentV = 0f;
        float startTime = Time.time;

        while (Time.time < startTime + duration || Mathf.Abs(_camera.orthographicSize - targetSize) > 0.01f)
        {
            _camera.orthographicSize = Mathf.SmoothDamp(_camera.orthographicSize, targetSize,
                ref currentV, duration);
            //返回下一帧
            yield return null;
        }
    }
}
