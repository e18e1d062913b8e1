<%@ Page Language="C#" %><html><body>Article with the image on the left</body></html>
