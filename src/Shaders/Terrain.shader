// The terrain chunks' material. Colours each pixel from the height ramp that LandscapeColorRamp bakes, at the
// pixel's height within the landscape's vertical span (boundsY, in its own units), shifted by the surface slope
// times normalOffsetWeight.
Shader "Ultimate Destructible Landscape/Terrain"
{
    Properties
    {
        ramp ("Height Ramp", 2D) = "white" {}
        boundsY ("World Height", Float) = 20
        normalOffsetWeight ("Slope Colour Shift", Float) = 0.2
    }
    SubShader
    {
        Tags { "RenderType" = "Opaque" }
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            sampler2D ramp;
            float boundsY;
            float normalOffsetWeight;

            struct v2f
            {
                float4 pos : SV_POSITION;
                float3 objectPos : TEXCOORD0;
                float3 worldNormal : TEXCOORD1;
            };

            v2f vert(appdata_base v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.objectPos = v.vertex.xyz;
                o.worldNormal = UnityObjectToWorldNormal(v.normal);
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                // The landscape spans -boundsY/2 .. boundsY/2 around its own origin, in its local units.
                float height01 = saturate(i.objectPos.y / boundsY + 0.5);
                float slope = 1 - saturate(normalize(i.worldNormal).y);
                float t = saturate(height01 + slope * normalOffsetWeight);
                return fixed4(tex2D(ramp, float2(t, 0.5)).rgb, 1);
            }
            ENDCG
        }
    }
}
