/* Renderer stand-ins: there is no GL here, so the texture uploads and makers do nothing and report
   success, and cpGetOpenGLError reports no error (GL_NO_ERROR). */

unsigned cpUploadAlpha8ToTexture(int textureId, const unsigned char *buffer, int bufferByteSize, int textureWidth, int textureHeight)
{
    return 0;
}

unsigned cpUploadPlatformPackedSpecificToTexture(int textureId, const unsigned char *buffer, int bufferByteSize, int textureWidth, int textureHeight)
{
    return 0;
}

unsigned cpGetOpenGLError(void)
{
    return 0;
}

unsigned cpMakeNormalMapTex(int textureId)
{
    return 0;
}

unsigned cpMakeRandomColourTex(int textureId)
{
    return 0;
}
