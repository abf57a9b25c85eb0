-- 替身遊戲資料：開場腳本
print("welcome")
