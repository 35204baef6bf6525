namespace NorroFen.Client;

public static class ScreenPointMapper
{
    /// <summary>
    /// 프레임을 비율을 지켜 컨트롤 가운데에 그렸을 때, 컨트롤 좌표를 프레임 기준
    /// 0..1 좌표로 바꾼다. <paramref name="nx"/>와 <paramref name="ny"/>는 true를
    /// 돌려줄 때만 의미가 있다.
    /// </summary>
    public static bool TryNormalize(int frameWidth, int frameHeight, double controlWidth, double controlHeight, double x, double y, out float nx, out float ny)
    {
        nx = 0f;
        ny = 0f;

        if (frameWidth <= 0 || frameHeight <= 0 || controlWidth <= 0 || controlHeight <= 0)
        {
            return false;
        }

        // Uniform: 프레임을 컨트롤 안에 들어가도록 줄이거나 늘리고 남는 쪽은 여백으로 둔다.
        var scale = Math.Min(controlWidth / frameWidth, controlHeight / frameHeight);
        // Example: a 1920x1080 frame in an 800x600 control gives scale 0.4166, drawn 800x450,
        // offsetY 75, so y=75 maps to 0 and y=525 to 1.
        var drawnWidth = frameWidth * scale;
        var drawnHeight = frameHeight * scale;
        var offsetX = (controlWidth - drawnWidth) / 2.0;
        var offsetY = (controlHeight - drawnHeight) / 2.0;

        // Dividing by the drawn size rather than the control size keeps the letterbox bars out of
        // the 0..1 range.
        var normX = (x - offsetX) / drawnWidth;
        var normY = (y - offsetY) / drawnHeight;

        // 여백 위와 밖은 취하지 않는다.
        if (normX is < 0 or > 1 || normY is < 0 or > 1)
        {
            return false;
        }

        nx = (float)normX;
        ny = (float)normY;
        return true;
    }

    /// <summary>
    /// 프레임을 컨트롤 전체에 채워 그렸을 때 쓰는 짝. 컨트롤 밖의 점은 거른다.
    /// <paramref name="nx"/>와 <paramref name="ny"/>는 true를 돌려줄 때만 의미가 있다.
    /// </summary>
    public static bool TryNormalizeFill(int frameWidth, int frameHeight, double controlWidth, double controlHeight, double x, double y, out float nx, out float ny)
    {
        nx = 0f;
        ny = 0f;

        if (frameWidth <= 0 || frameHeight <= 0 || controlWidth <= 0 || controlHeight <= 0)
        {
            return false;
        }

        // Frame size is only validated here; when the frame is stretched to fill, its aspect ratio
        // does not affect the mapping.
        var normX = x / controlWidth;
        var normY = y / controlHeight;

        if (normX is < 0 or > 1 || normY is < 0 or > 1)
        {
            return false;
        }

        nx = (float)normX;
        ny = (float)normY;
        return true;
    }
}
