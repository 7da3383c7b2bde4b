// Draws the grass blade mesh instanced (Graphics.DrawMeshInstancedProcedural): each instance is placed by its world
// matrix in _InstanceMatrices (written by GrassScatter.compute; a zero matrix draws nothing) and coloured from the
// root colour at the base to the tip colour at the top (uv.y).
Shader "Ultimate Destructible Landscape/Grass"
{
    Properties
    {
        _RootColor ("Root Color", Color) = (0.10, 0.26, 0.06, 1)
        _TipColor ("Tip Color", Color) = (0.48, 0.72, 0.24, 1)
    }
    SubShader
    {
        Tags { "RenderType" = "Opaque" "Queue" = "Geometry" }
        Cull Off

        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #pragma target 4.5
            #include "UnityCG.cginc"

            StructuredBuffer<float4x4> _InstanceMatrices;
            fixed4 _RootColor;
            fixed4 _TipColor;

            struct appdata
            {
                float4 vertex : POSITION;
                float2 uv : TEXCOORD0;
            };

            struct v2f
            {
                float4 pos : SV_POSITION;
                float t : TEXCOORD0;
            };

            v2f vert(appdata v, uint instanceID : SV_InstanceID)
            {
                v2f o;
                float3 world = mul(_InstanceMatrices[instanceID], float4(v.vertex.xyz, 1.0)).xyz;
                o.pos = mul(UNITY_MATRIX_VP, float4(world, 1.0));
                o.t = v.uv.y;
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                return lerp(_RootColor, _TipColor, i.t);
            }
            ENDCG
        }
    }
}
