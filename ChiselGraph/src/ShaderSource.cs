/*
 * Holds the GLSL 3.30 vertex and fragment programs for overlay drawing, both branching on one
 * renderKind uniform. Zero or below samples the image texture with optional rotation, mirroring,
 * per-cell pixelation and a grid; values above zero draw flat layerColor, with kinds 2 to 4 adding
 * grid lines and kinds 5 and 6 drawing widened strokes, dashed for kind 6. The vertex stage hands
 * view position, a chosen face plane and an on-screen length to the fragment stage, which then
 * writes its own depth.
 */
namespace ChiselGraph;

/// <summary>
/// The stages link by name: uv, viewPosition, contourPlane and lineDistance are written by Vertex
/// and read by Fragment with matching flat and noperspective qualifiers, so any of them must change
/// in both strings together.
/// </summary>
public static class ShaderSource
{
    /// <summary>
    /// For kinds 5 and 6, int(abs(uvIn.x)) packs the stroke: its low two bits give the axis (1 to
    /// 3) along which uvIn.y is the signed segment length, and bits 2 to 7 flag up to six faces,
    /// minus then plus per axis. Of the flagged faces, the one whose plane through the segment
    /// midpoint lies farthest from the eye becomes contourPlane. Each vertex then moves across the
    /// projected segment by 2.5/viewport in NDC times w, which is 1.25 pixels per side. Since delta
    /// is NDC difference times viewport, it is twice the pixel length, so the 0.5 makes
    /// lineDistance pixels.
    /// </summary>
    public const string Vertex = """
        #version 330 core
        layout(location = 0) in vec3 vertexPositionIn;
        layout(location = 1) in vec2 uvIn;
        uniform mat4 projectionMatrix;
        uniform mat4 viewMatrix;
        uniform mat4 modelMatrix;
        uniform int renderKind;
        uniform vec2 viewportSize;
        out vec2 uv;
        out vec3 viewPosition;
        flat out vec4 contourPlane;
        noperspective out float lineDistance;
        void main() {
            uv = uvIn;
            vec4 position = viewMatrix * modelMatrix * vec4(vertexPositionIn, 1.0);
            viewPosition = position.xyz;
            gl_Position = projectionMatrix * position;
            contourPlane = vec4(0.0);
            lineDistance = 0.0;
            if (renderKind == 5 || renderKind == 6) {
                int code = int(abs(uvIn.x));
                vec3 direction = vec3(0.0);
                direction[(code & 3) - 1] = uvIn.y;
                vec3 midpoint = (viewMatrix * modelMatrix * vec4(vertexPositionIn + direction * 0.5, 1.0)).xyz;
                float best = -1.0;
                for (int face = 0; face < 6; face++) {
                    if (((code >> 2) & (1 << face)) == 0) continue;
                    vec3 normal = vec3(0.0);
                    normal[face / 2] = (face & 1) == 0 ? -1.0 : 1.0;
                    normal = normalize(mat3(viewMatrix * modelMatrix) * normal);
                    float distance = dot(normal, midpoint);
                    if (abs(distance) > best) {
                        best = abs(distance);
                        contourPlane = vec4(normal, distance);
                    }
                }
                vec4 other = viewMatrix * modelMatrix * vec4(vertexPositionIn + direction, 1.0);
                vec4 otherClip = projectionMatrix * other;
                float nearA = gl_Position.z + gl_Position.w;
                float nearB = otherClip.z + otherClip.w;
                // Clip the centerline before expanding it, including when the eye crosses an endpoint.
                if (nearA < 0.0 && nearB > 0.0) position = mix(position, other, -nearA / (nearB - nearA));
                if (nearB < 0.0 && nearA > 0.0) other = mix(other, position, -nearB / (nearA - nearB));
                gl_Position = projectionMatrix * position;
                otherClip = projectionMatrix * other;
                viewPosition = position.xyz;
                if (gl_Position.w > 0.0 && otherClip.w > 0.0) {
                    vec2 delta = (otherClip.xy / otherClip.w - gl_Position.xy / gl_Position.w) * viewportSize * sign(uvIn.y);
                    lineDistance = uvIn.y > 0.0 ? 0.0 : length(delta) * 0.5;
                    vec2 perpendicular = vec2(-delta.y, delta.x) / max(length(delta), 0.00001);
                    vec2 expansion = perpendicular * sign(uvIn.x) * 2.5 / max(viewportSize, vec2(1.0)) * gl_Position.w;
                    gl_Position.xy += expansion;
                    viewPosition.xy += expansion / vec2(projectionMatrix[0][0], projectionMatrix[1][1]);
                }
                uv = vec2(sign(uvIn.x), 0.0);
            }
        }
        """;

    /// <summary>
    /// For perspective strokes, the eye ray through the fragment meets contourPlane at
    /// viewDepth·w/(n·p), and the exact window-depth change is added: for ndc(z) = (az+b)/(cz+d),
    /// ndc(z2) − ndc(z1) = det·(z2 − z1)/(w1·w2), halved for the 0 to 1 range. The bias then moves
    /// each fragment forward by depthBias view units plus two steps of a 24-bit buffer, never
    /// beyond the shift for 1.5·depthBias (3/64 units at the default 1/32). Kind 6 is lit for about
    /// 4.5 of every 9 pixels. Pixelated mode reads texels by cell, so rotation and mirrorImage
    /// apply only to the filtered path.
    /// </summary>
    public const string Fragment = """
        #version 330 core
        uniform sampler2D imageTex;
        uniform float opacity;
        uniform int rotation;
        uniform int mirrorImage;
        uniform int showGrid;
        uniform float gridOpacity;
        uniform int pixelated;
        uniform vec2 voxelSize;
        uniform vec2 gridPhase;
        uniform int renderKind;
        uniform vec3 layerColor;
        uniform float distanceLimit;
        uniform mat4 projectionMatrix;
        uniform float depthBias = 0.03125;
        in vec2 uv;
        in vec3 viewPosition;
        flat in vec4 contourPlane;
        noperspective in float lineDistance;
        layout(location = 0) out vec4 outColor;
        void main() {
            if (distanceLimit > 0.0 && dot(viewPosition, viewPosition) > distanceLimit * distanceLimit) discard;
            float depthCorrection = 0.0;
            float viewDepth = viewPosition.z;
            float determinant = projectionMatrix[2][2] * projectionMatrix[3][3] - projectionMatrix[2][3] * projectionMatrix[3][2];
            if ((renderKind == 5 || renderKind == 6) && projectionMatrix[2][3] != 0.0) {
                // Align the widened stroke with its supporting face instead of burying half in the wall.
                float denominator = dot(contourPlane.xyz, viewPosition);
                float ratio = abs(denominator) > 0.00001 ? contourPlane.w / denominator : 0.0;
                if (ratio > 0.0) {
                    float faceDepth = viewDepth * ratio;
                    float fromW = projectionMatrix[2][3] * viewDepth + projectionMatrix[3][3];
                    float toW = projectionMatrix[2][3] * faceDepth + projectionMatrix[3][3];
                    if (fromW > 0.0 && toW > 0.0) {
                        depthCorrection = 0.5 * determinant * (faceDepth - viewDepth) / (fromW * toW);
                        viewDepth = faceDepth;
                    }
                }
            }
            if (depthBias > 0.0) {
                // Include depth-buffer rounding, capped below one native voxel regardless of slope.
                float w = projectionMatrix[2][3] * viewDepth + projectionMatrix[3][3];
                float closerW = w + projectionMatrix[2][3] * depthBias;
                float cappedW = w + projectionMatrix[2][3] * depthBias * 1.5;
                // Compute the small difference directly to retain precision at long viewing distances.
                if (w > 0.0 && closerW > 0.0 && cappedW > 0.0) {
                    float bias = 0.5 * abs(determinant) * depthBias / (w * closerW);
                    float cap = 0.75 * abs(determinant) * depthBias / (w * cappedW);
                    depthCorrection -= min(bias + 2.0 / 16777216.0, cap);
                }
            }
            gl_FragDepth = clamp(gl_FragCoord.z + depthCorrection, 0.0, 1.0);
            vec2 cell = uv * voxelSize + gridPhase;
            if (renderKind > 0) {
                float strength = 1.0;
                if (renderKind == 5 || renderKind == 6) strength = 1.0 - smoothstep(0.45, 1.0, abs(uv.x));
                if (renderKind == 6) strength *= 1.0 - smoothstep(4.0, 5.0, mod(lineDistance, 9.0));
                if (renderKind == 2 || renderKind == 3 || renderKind == 4) {
                    vec2 d = abs(fract(cell + 0.5) - 0.5) / max(fwidth(cell), vec2(0.00001));
                    float line = (1.0 - smoothstep(0.35, 1.1, min(d.x, d.y))) *
                        (1.0 - smoothstep(0.25, 0.75, max(fwidth(cell.x), fwidth(cell.y))));
                    strength = mix(renderKind == 3 ? 0.0 : renderKind == 4 ? 0.6 : 0.12, 1.0, line);
                }
                outColor = vec4(layerColor, opacity * strength);
                return;
            }
            vec4 texel;
            if (pixelated == 1) {
                // One averaged color per selected grid cell, with no interpolation across boundaries.
                ivec2 pixel = clamp(ivec2(floor(cell)), ivec2(0), textureSize(imageTex, 0) - ivec2(1));
                texel = texelFetch(imageTex, pixel, 0);
            } else {
                vec2 p = vec2(mirrorImage == 1 ? 1.0 - uv.x : uv.x, 1.0 - uv.y);
                if (rotation == 1) p = vec2(p.y, 1.0 - p.x);
                if (rotation == 2) p = vec2(1.0 - p.x, 1.0 - p.y);
                if (rotation == 3) p = vec2(1.0 - p.y, p.x);
                texel = texture(imageTex, p);
            }
            float alpha = texel.a * opacity;
            vec3 color = texel.rgb * layerColor;
            if (showGrid == 1) {
                vec2 footprint = fwidth(cell);
                vec2 d = abs(fract(cell + 0.5) - 0.5) / max(footprint, vec2(0.00001));
                float line = 1.0 - smoothstep(0.35, 1.1, min(d.x, d.y));
                // Fade an undersampled grid to avoid moire in the distance.
                line *= 1.0 - smoothstep(0.25, 0.75, max(footprint.x, footprint.y));
                float gridAlpha = line * gridOpacity;
                vec3 gridColor = vec3(dot(color, vec3(0.2126, 0.7152, 0.0722)) > 0.5 ? 0.05 : 0.95);
                float combined = gridAlpha + alpha * (1.0 - gridAlpha);
                color = (gridColor * gridAlpha + color * alpha * (1.0 - gridAlpha)) / max(combined, 0.00001);
                alpha = combined;
            }
            if (alpha < 0.001) discard;
            outColor = vec4(color, alpha);
        }
        """;
}
